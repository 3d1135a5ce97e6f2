/*
 * Loads, validates and saves the agent's ingestion endpoint and report interval as a JSON settings
 * file. The constructor is private and is called only from Validate, so every AgentSettings object
 * has an allowed endpoint and an interval in range. Load and the configure and enroll commands all
 * reach it through Validate. Save writes the same two fields back through AtomicFile.
 */
using System.Text.Json;

namespace VelroNo.Agent;

internal sealed class AgentSettings
{
    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reading, so the file holds
    /// endpoint and intervalMinutes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private AgentSettings(Uri endpoint, int intervalMinutes)
    {
        Endpoint = endpoint;
        IntervalMinutes = intervalMinutes;
    }

    public Uri Endpoint { get; }
    public int IntervalMinutes { get; }

    public static AgentSettings Load(AgentPaths paths)
    {
        if (!File.Exists(paths.SettingsFile))
            throw new InvalidOperationException("The agent is not configured: run configure or enroll.");
        try
        {
            SettingsDocument? document = JsonSerializer.Deserialize<SettingsDocument>(File.ReadAllText(paths.SettingsFile), JsonOptions);
            // A JSON null document or a missing field falls back to an empty endpoint or zero
            // minutes. Validate rejects both with ArgumentException, which the catch below turns
            // into the re-run message.
            return Validate(document?.Endpoint ?? string.Empty, document?.IntervalMinutes ?? 0);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidOperationException("The agent settings are invalid: run configure or enroll again.");
        }
    }

    /// <summary>
    /// The endpoint must be an absolute https URI, or http to a loopback host; the interval runs
    /// from 15 minutes to one day.
    /// </summary>
    public static AgentSettings Validate(string endpoint, int intervalMinutes)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) || !IsAllowedUri(uri))
            throw new ArgumentException("The ingestion endpoint must be an absolute https URI (http only to a loopback host).");
        if (intervalMinutes is < 15 or > 1440)
            throw new ArgumentException("The interval must be from 15 to 1440 minutes.");
        return new AgentSettings(uri, intervalMinutes);
    }

    internal static bool IsAllowedUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    public void Save(AgentPaths paths)
    {
        paths.EnsureDirectories();
        // AbsoluteUri stores the endpoint in its normalized form, and the appended newline ends
        // the file with a line break.
        AtomicFile.WriteAllText(paths.SettingsFile, JsonSerializer.Serialize(new SettingsDocument(Endpoint.AbsoluteUri, IntervalMinutes), JsonOptions) + Environment.NewLine);
    }

    private sealed record SettingsDocument(string Endpoint, int IntervalMinutes);
}
