/*
 * Gathers the machine's security posture from the registry and several WMI namespaces: Secure
 * Boot, TPM, BitLocker on the system drive, Defender, the three firewall profiles, pending reboot
 * and the most recent hotfix. Every reader catches its own exceptions and returns nulls, so one
 * unavailable namespace or key leaves its fields null without stopping the others. Collect runs
 * the readers in turn and folds their tuples into one description. The Query helper copies every
 * instance of a class into plain dictionaries, which the readers pass through Clean and the parse
 * helpers.
 */
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace VelroNo.Agent;

internal static class WindowsSecurityPostureCollector
{
    internal static SecurityPostureDescription? Collect()
    {
        bool? secureBoot = ReadSecureBoot();
        var tpm = ReadTpm();
        string? bitLocker = ReadBitLocker();
        var defender = ReadDefender();
        var firewall = ReadFirewall();
        bool? pendingReboot = ReadPendingReboot();
        var hotfix = ReadLatestHotfix();

        var posture = new SecurityPostureDescription(
            secureBoot,
            tpm.TpmPresent,
            tpm.TpmEnabled,
            tpm.TpmActivated,
            tpm.TpmVersion,
            bitLocker,
            defender.AntivirusEnabled,
            defender.RealTimeProtectionEnabled,
            defender.AntivirusSignatureVersion,
            defender.AntivirusSignatureUpdatedAt,
            firewall.DomainEnabled,
            firewall.PrivateEnabled,
            firewall.PublicEnabled,
            pendingReboot,
            hotfix.HotfixId,
            hotfix.HotfixInstalledOn);

        // Comparing with a description whose sixteen fields are all null turns a fully empty
        // result into null. ReadTpm and ReadPendingReboot return false rather than null when they
        // find nothing, so this happens only when those reads also throw.
        return posture == new SecurityPostureDescription(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null)
            ? null
            : posture;
    }

    /// <summary>
    /// Conversion status decides first and only a conversion status of 1 looks at protection:
    /// protection 1 with conversion 1 gives protected, protection 0 with conversion 1 gives
    /// unknown, and a null conversion status gives unknown.
    /// </summary>
    internal static string MapBitLockerStatus(uint? protectionStatus, uint? conversionStatus) => conversionStatus switch
    {
        2 => "encrypting",
        3 => "decrypting",
        4 or 5 => "paused",
        1 when protectionStatus == 1 => "protected",
        0 => "unprotected",
        _ => "unknown"
    };

    /// <summary>
    /// A boxed bool passes through; otherwise the value's invariant text must be the integer 0 or
    /// 1. A registry DWORD of 1 gives true, 2 gives null, and null, which converts to empty text,
    /// also gives null.
    /// </summary>
    internal static bool? ParseEnabled(object? value)
    {
        if (value is bool direct) return direct;
        return uint.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint number)
            ? number switch
            {
                0 => false,
                1 => true,
                _ => null
            }
            : null;
    }

    /// <summary>
    /// ManagementDateTimeConverter reads the DMTF datetime text as local time, which is then
    /// converted to UTC; blank or malformed text gives null instead of throwing.
    /// </summary>
    internal static DateTimeOffset? ParseWmiDate(object? value)
    {
        string? text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return ManagementDateTimeConverter.ToDateTime(text).ToUniversalTime(); }
        catch { return null; }
    }

    /// <summary>
    /// Install dates come either as hex digits, read as a UTC file time, or as date text; either
    /// way only the date part is kept.
    /// </summary>
    internal static DateTime? ParseHotfixDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        // Any text made only of hex digits takes the file-time path. The long.MaxValue bound keeps
        // the cast from wrapping to a negative number, and an out-of-range file time makes
        // FromFileTimeUtc throw, which gives null.
        if (ulong.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong fileTime) && fileTime <= long.MaxValue)
        {
            try { return DateTime.FromFileTimeUtc((long)fileTime).Date; }
            catch { return null; }
        }

        // Month-first patterns come before day-first ones, so 3/4/2024 is read as March 4, while
        // 13/4/2024, which no month-first pattern accepts, becomes April 13.
        string[] formats = ["M/d/yyyy", "MM/dd/yyyy", "d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "d-M-yyyy", "dd-MM-yyyy"];
        return DateTime.TryParseExact(trimmed, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsed)
            ? parsed.Date
            : null;
    }

    private static bool? ReadSecureBoot()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", writable: false);
            // A missing key leaves key null, and ParseEnabled then returns null rather than false.
            return ParseEnabled(key?.GetValue("UEFISecureBootEnabled"));
        }
        catch { return null; }
    }

    private static (bool? TpmPresent, bool? TpmEnabled, bool? TpmActivated, string? TpmVersion) ReadTpm()
    {
        try
        {
            List<Dictionary<string, object?>> rows = Query(@"root\CIMV2\Security\MicrosoftTpm", "Win32_Tpm", "IsEnabled_InitialValue", "IsActivated_InitialValue", "SpecVersion");
            // A namespace that answers with no instance is reported as no TPM; an exception
            // instead leaves presence unknown.
            if (rows.Count == 0) return (false, null, null, null);
            Dictionary<string, object?> row = rows[0];
            // Only the first instance is read, using its initial-value flags.
            return (true, ParseEnabled(row["IsEnabled_InitialValue"]), ParseEnabled(row["IsActivated_InitialValue"]), Clean(row["SpecVersion"]));
        }
        catch { return (null, null, null, null); }
    }

    private static string? ReadBitLocker()
    {
        try
        {
            // SystemDrive and each DriveLetter are compared with any trailing backslash removed
            // and case ignored; when no volume matches, the status is null.
            string? systemDrive = Environment.GetEnvironmentVariable("SystemDrive")?.TrimEnd('\\');
            Dictionary<string, object?>? row = Query(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "Win32_EncryptableVolume", "DriveLetter", "ProtectionStatus", "ConversionStatus")
                .FirstOrDefault(item => string.Equals(Clean(item["DriveLetter"])?.TrimEnd('\\'), systemDrive, StringComparison.OrdinalIgnoreCase));
            return row is null ? null : MapBitLockerStatus(ParseUInt(row["ProtectionStatus"]), ParseUInt(row["ConversionStatus"]));
        }
        catch { return null; }
    }

    private static (bool? AntivirusEnabled, bool? RealTimeProtectionEnabled, string? AntivirusSignatureVersion, DateTimeOffset? AntivirusSignatureUpdatedAt) ReadDefender()
    {
        try
        {
            // Only the first status instance is read; no instance leaves all four Defender fields
            // null.
            Dictionary<string, object?>? row = Query(@"root\Microsoft\Windows\Defender", "MSFT_MpComputerStatus", "AntivirusEnabled", "RealTimeProtectionEnabled", "AntivirusSignatureVersion", "AntivirusSignatureLastUpdated").FirstOrDefault();
            return row is null
                ? (null, null, null, null)
                : (ParseEnabled(row["AntivirusEnabled"]), ParseEnabled(row["RealTimeProtectionEnabled"]), Clean(row["AntivirusSignatureVersion"]), ParseWmiDate(row["AntivirusSignatureLastUpdated"]));
        }
        catch { return (null, null, null, null); }
    }

    private static (bool? DomainEnabled, bool? PrivateEnabled, bool? PublicEnabled) ReadFirewall()
    {
        try
        {
            bool? domain = null, privateProfile = null, publicProfile = null;
            // Profiles are matched by lower-cased name. Other names are ignored, a profile absent
            // from the results stays null, and a repeated name keeps its last value.
            foreach (var row in Query(@"root\StandardCimv2", "MSFT_NetFirewallProfile", "Name", "Enabled"))
            {
                switch (Clean(row["Name"])?.ToLowerInvariant())
                {
                    case "domain": domain = ParseEnabled(row["Enabled"]); break;
                    case "private": privateProfile = ParseEnabled(row["Enabled"]); break;
                    case "public": publicProfile = ParseEnabled(row["Enabled"]); break;
                }
            }
            return (domain, privateProfile, publicProfile);
        }
        catch { return (null, null, null); }
    }

    private static bool? ReadPendingReboot()
    {
        try
        {
            using RegistryKey? cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", writable: false);
            using RegistryKey? wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", writable: false);
            using RegistryKey? session = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", writable: false);
            // Any one of three markers counts as a pending reboot: either servicing key existing,
            // or a PendingFileRenameOperations value under Session Manager. With none present the
            // result is false, not null.
            return cbs is not null || wu is not null || session?.GetValue("PendingFileRenameOperations") is not null;
        }
        catch { return null; }
    }

    private static (string? HotfixId, string? HotfixInstalledOn) ReadLatestHotfix()
    {
        try
        {
            // Entries without an ID or a parsable date are dropped and the newest date wins. Among
            // hotfixes on the same date the first in query order is kept, because
            // OrderByDescending is stable. With nothing left, FirstOrDefault yields a tuple of two
            // nulls.
            return Query(@"root\CIMV2", "Win32_QuickFixEngineering", "HotFixID", "InstalledOn")
                .Select(row => (HotfixId: Clean(row["HotFixID"]), InstalledDate: ParseHotfixDate(Clean(row["InstalledOn"]))))
                .Where(item => item.HotfixId is not null && item.InstalledDate is not null)
                .OrderByDescending(item => item.InstalledDate)
                .Select(item => (item.HotfixId, item.InstalledDate!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                .FirstOrDefault();
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Copies the raw value of each requested property from every instance into a dictionary keyed
    /// by the exact property name, disposing each instance once its values are copied. The scope
    /// argument selects the WMI namespace.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(string scope, string className, params string[] properties)
    {
        var result = new List<Dictionary<string, object?>>();
        using ManagementObjectSearcher searcher = new(scope, $"SELECT {string.Join(',', properties)} FROM {className}");
        using ManagementObjectCollection items = searcher.Get();
        foreach (ManagementObject item in items)
        {
            using (item)
            {
                result.Add(properties.ToDictionary(property => property, property => item[property], StringComparer.Ordinal));
            }
        }
        return result;
    }

    /// <summary>
    /// Converts any object to invariant text before the blank check, so numbers and dates are
    /// cleaned the same way as strings.
    /// </summary>
    private static string? Clean(object? value)
    {
        string? text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Invalid, negative or empty text gives null, so a missing ConversionStatus reaches
    /// MapBitLockerStatus as null and maps to unknown.
    /// </summary>
    private static uint? ParseUInt(object? value) => uint.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint result) ? result : null;
}
