using System.Text.Json.Serialization;

namespace VelroNo.Agent;

/// <summary>
/// Uninstrumented security boundary facts on the wire; null means unavailable on this surface or privilege.
/// </summary>
internal sealed record SecurityPostureDescription(
    [property: JsonPropertyName("secure_boot_enabled")]
    bool? SecureBootEnabled,
    [property: JsonPropertyName("tpm_present")]
    bool? TpmPresent,
    [property: JsonPropertyName("tpm_enabled")]
    bool? TpmEnabled,
    [property: JsonPropertyName("tpm_activated")]
    bool? TpmActivated,
    [property: JsonPropertyName("tpm_spec_version")]
    string? TpmSpecVersion,
    [property: JsonPropertyName("bitlocker_status")]
    string? BitLockerStatus,
    [property: JsonPropertyName("antivirus_enabled")]
    bool? AntivirusEnabled,
    [property: JsonPropertyName("real_time_protection_enabled")]
    bool? RealTimeProtectionEnabled,
    [property: JsonPropertyName("antivirus_signature_version")]
    string? AntivirusSignatureVersion,
    [property: JsonPropertyName("antivirus_signature_updated_at")]
    DateTimeOffset? AntivirusSignatureUpdatedAt,
    [property: JsonPropertyName("firewall_domain_enabled")]
    bool? FirewallDomainEnabled,
    [property: JsonPropertyName("firewall_private_enabled")]
    bool? FirewallPrivateEnabled,
    [property: JsonPropertyName("firewall_public_enabled")]
    bool? FirewallPublicEnabled,
    [property: JsonPropertyName("pending_reboot")]
    bool? PendingReboot,
    [property: JsonPropertyName("latest_hotfix_id")]
    string? LatestHotfixId,
    [property: JsonPropertyName("latest_hotfix_on")]
    string? LatestHotfixOn);
