/*
 * Writes each message as one UTC-timestamped line to a local file and mirrors it to the Windows
 * Event Log. Information, Warning and Error each set a level tag and a default event ID, then
 * share Write. Write appends under a lock and rolls the file aside near 5 MiB. Event Log failures
 * are ignored once the file write is done.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace VelroNo.Agent;

/// <summary>Bounded local log mirrored to Event Viewer where available.</summary>
internal sealed partial class AgentLog
{
    private readonly AgentPaths paths;
    internal const string EventSource = "VelroNo Agent";
    private const long MaximumBytes = 5L * 1024L * 1024L;

    [SuppressMessage("Security", "CA1416:Validate platform compatibility", Justification = "Windows Event Log writes are isolated within the Windows-only agent.")]
    private readonly object gate;

    public AgentLog(AgentPaths paths)
    {
        this.paths = paths;
        // One lock per instance keeps the size check, rollover and append together; separate
        // AgentLog objects on the same file do not share it.
        gate = new object();
    }

    public void Information(string message, int eventId = 1000)
        => Write("INFO", message, EventLogEntryType.Information, eventId);

    public void Warning(string message, int eventId = 2000)
        => Write("WARN", message, EventLogEntryType.Warning, eventId);

    public void Error(string message, int eventId = 3000)
        => Write("ERROR", message, EventLogEntryType.Error, eventId);

    private void Write(string level, string message, EventLogEntryType type, int eventId)
    {
        // Sanitizing first means the file and the Event Log receive identical one-line text.
        string text = Sanitize(message);
        string line = $"{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {level} {eventId} {text}{Environment.NewLine}";
        lock (gate)
        {
            paths.EnsureDirectories();
            // A file that this line would take past the cap moves aside, replacing the older copy.
            FileInfo file = new(paths.LogFile);
            // For example, a 5,242,800-byte file plus a 100-byte line exceeds 5,242,880, so it
            // rolls; a missing file never rolls.
            if (file.Exists && file.Length + System.Text.Encoding.UTF8.GetByteCount(line) > MaximumBytes)
                File.Move(paths.LogFile, paths.LogFile + ".1", overwrite: true);
            File.AppendAllText(paths.LogFile, line);
        }

        try
        {
            EventLog.WriteEntry(EventSource, text, type, eventId);
        }
        catch
        {
            // No Event Log here, or no right to its source: the local file still holds the entry.
        }
    }

    /// <summary>
    /// Turns NUL, CR and LF into spaces so one entry stays one line, and splits "%n" sequences,
    /// which the Event Log treats as insertion markers: "a%12\nb" becomes "a% 12 b".
    /// </summary>
    internal static string Sanitize(string message)
        => PercentInsertionPattern()
            .Replace(message.Replace('\0', ' ').Replace('\r', ' ').Replace('\n', ' '), match => "% " + match.Groups[1].Value);

    [GeneratedRegex("%([0-9]+)", RegexOptions.CultureInvariant)]
    private static partial Regex PercentInsertionPattern();
}
