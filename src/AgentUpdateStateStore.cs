/*
 * Decides whether an update check is due from a small JSON file, and rewrites that file after each
 * check or failed check with the time of the next one. A missing file, a null document or
 * malformed JSON all count as due, so a damaged file only brings the next check forward.
 */
using System.Text.Json;

namespace VelroNo.Agent;

/// <summary>
/// Persists update eligibility checks independently of the cached packages. Only metadata is recorded.
/// </summary>
internal sealed class AgentUpdateStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly AgentPaths _paths;

    public AgentUpdateStateStore(AgentPaths paths) => _paths = paths;

    public bool IsDue(DateTimeOffset now)
    {
        if (!File.Exists(_paths.UpdateStateFile)) return true;
        try
        {
            var document = JsonSerializer.Deserialize<StateDocument>(File.ReadAllText(_paths.UpdateStateFile), JsonOptions);
            // A JSON null literal deserializes to null and counts as due; otherwise the check is
            // due once NextCheckAt is at or before now.
            return document is null || document.NextCheckAt <= now;
        }
        catch (JsonException)
        {
            return true;
        }
    }

    public void Record(AgentUpdateEligibilityResult result, DateTimeOffset now)
    {
        // For example, CheckAfterSeconds of 3600 at 12:00 gives a next check at 13:00.
        var nextCheck = now.AddSeconds(result.CheckAfterSeconds);
        Save(new StateDocument(now, nextCheck, result.Eligible, result.Reason, result.Release?.Version));
    }

    /// <summary>
    /// Records a failed check as ineligible with reason check_failed and no version, due again
    /// after the delay.
    /// </summary>
    public void Defer(DateTimeOffset now, TimeSpan delay) => Save(new StateDocument(now, now.Add(delay), false, "check_failed", null));

    private void Save(StateDocument state)
    {
        _paths.EnsureDirectories();
        AtomicFile.WriteAllText(_paths.UpdateStateFile, JsonSerializer.Serialize(state, JsonOptions) + Environment.NewLine);
    }

    private sealed record StateDocument(
        DateTimeOffset CheckedAt,
        DateTimeOffset NextCheckAt,
        bool Eligible,
        string Reason,
        string? Version);
}
