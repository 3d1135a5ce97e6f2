/*
 * Holds the snake_case JSON result of an ingestion call: asset and device IDs, created and stale
 * flags, and the report time.
 */
using System.Text.Json.Serialization;

namespace VelroNo.Agent;

internal sealed record IngestionResult(
    [property: JsonPropertyName("asset_id")] Guid AssetId,
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("created")] bool Created,
    [property: JsonPropertyName("stale")] bool Stale,
    [property: JsonPropertyName("reported_at")] DateTimeOffset ReportedAt);
