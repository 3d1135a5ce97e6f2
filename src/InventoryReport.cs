/*
 * Immutable records define the JSON shape of one device inventory report, with InventoryReport as
 * the root that nests the agent, device, operating system, hardware, network and optional detail
 * records. Each property's wire name is fixed in snake_case by a JsonPropertyName attribute, so
 * renaming a C# property leaves the JSON unchanged.
 */
using System.Text.Json.Serialization;

namespace VelroNo.Agent;

/// <summary>
/// The last four sections carry JsonIgnore WhenWritingNull, so a null section is left out of the
/// JSON entirely. An empty software list is not null, so it is still written as [].
/// </summary>
internal sealed record InventoryReport(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("observed_at")] DateTimeOffset ObservedAt,
    [property: JsonPropertyName("agent")] AgentDescription Agent,
    [property: JsonPropertyName("device")] DeviceDescription Device,
    [property: JsonPropertyName("operating_system")] OperatingSystemDescription OperatingSystem,
    [property: JsonPropertyName("hardware")] HardwareDescription Hardware,
    [property: JsonPropertyName("network_interfaces")] IReadOnlyList<NetworkInterfaceDescription> NetworkInterfaces,
    [property: JsonPropertyName("software"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<SoftwareDescription>? Software,
    [property: JsonPropertyName("security_posture"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SecurityPostureDescription? SecurityPosture,
    [property: JsonPropertyName("hardware_components"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<HardwareComponentDescription>? HardwareComponents,
    [property: JsonPropertyName("update_compliance"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] UpdateComplianceDescription? UpdateCompliance);

internal sealed record AgentDescription(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("interval_minutes")] int IntervalMinutes);

/// <summary>
/// Both this record and HardwareDescription have a serial_number field, and each one is serialized
/// under its own parent object.
/// </summary>
internal sealed record DeviceDescription(
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("device_type")] string? DeviceType,
    [property: JsonPropertyName("serial_number")] string? SerialNumber,
    [property: JsonPropertyName("manufacturer")] string? Manufacturer,
    [property: JsonPropertyName("model")] string? Model);

internal sealed record OperatingSystemDescription(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("build_number")] string? BuildNumber,
    [property: JsonPropertyName("architecture")] string? Architecture);

/// <summary>
/// MemoryBytes is a long because byte counts overflow int; for example, 16 GiB is 17179869184,
/// which is above int's maximum of 2147483647.
/// </summary>
internal sealed record HardwareDescription(
    [property: JsonPropertyName("hardware_uuid")] Guid? HardwareUuid,
    [property: JsonPropertyName("serial_number")] string? SerialNumber,
    [property: JsonPropertyName("processor")] string? Processor,
    [property: JsonPropertyName("memory_bytes")] long? MemoryBytes);

/// <summary>
/// IpAddresses is non-nullable, so an interface with no addresses should be given an empty list.
/// </summary>
internal sealed record NetworkInterfaceDescription(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mac_address")] string? MacAddress,
    [property: JsonPropertyName("ip_addresses")] IReadOnlyList<string> IpAddresses);

/// <summary>
/// InstalledOn is a plain string, not a date type, so it is written exactly as the text it was
/// given.
/// </summary>
internal sealed record SoftwareDescription(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("publisher")] string? Publisher,
    [property: JsonPropertyName("architecture")] string? Architecture,
    [property: JsonPropertyName("installed_on")] string? InstalledOn);
