using System.Text.Json.Serialization;

namespace VelroNo.Agent;

/// <summary>
/// Uninstrumented component identity and health facts on the wire.
/// </summary>
internal sealed record HardwareComponentDescription(
    [property: JsonPropertyName("category")]
    string Category,
    [property: JsonPropertyName("name")]
    string? Name,
    [property: JsonPropertyName("manufacturer")]
    string? Manufacturer,
    [property: JsonPropertyName("model")]
    string? Model,
    [property: JsonPropertyName("serial_number")]
    string? SerialNumber,
    [property: JsonPropertyName("capacity_bytes")]
    long? CapacityBytes,
    [property: JsonPropertyName("firmware_version")]
    string? FirmwareVersion,
    [property: JsonPropertyName("driver_version")]
    string? DriverVersion,
    [property: JsonPropertyName("health_percent")]
    int? HealthPercent,
    [property: JsonPropertyName("charge_percent")]
    int? ChargePercent,
    [property: JsonPropertyName("status")]
    string? Status);
