/*
 * Two immutable records map a snake_case JSON payload about missing updates: a summary with a last
 * scan time and counts, which holds a list of per-update entries.
 */
namespace VelroNo.Agent;

using System.Text.Json.Serialization;

/// <summary>
/// LastScanAt may be null when no scan time is given, and the three counts are fields of their own
/// rather than values computed from Updates.
/// </summary>
internal sealed record UpdateComplianceDescription(
    [property: JsonPropertyName("last_scan_at")] DateTimeOffset? LastScanAt,
    [property: JsonPropertyName("pending_count")] int PendingCount,
    [property: JsonPropertyName("security_count")] int SecurityCount,
    [property: JsonPropertyName("important_count")] int ImportantCount,
    [property: JsonPropertyName("updates")] IReadOnlyList<MissingUpdateDescription> Updates);

/// <summary>
/// KbIds is a list, so one update can carry several KB identifiers.
/// </summary>
internal sealed record MissingUpdateDescription(
    [property: JsonPropertyName("update_id")] string UpdateId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("kb_ids")] IReadOnlyList<string> KbIds,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("reboot_required")] bool RebootRequired);
