/*
 * Builds a deduplicated, sorted list of installed software from the machine-wide uninstall
 * registry entries. Collect reads the 64-bit view, labelled arm64 or x64 by OS architecture, and
 * then the 32-bit view, labelled x86. It passes both lists to Normalize, which trims and caps each
 * field, keeps only known architectures and rewrites install dates. A failure reading either view
 * discards everything and yields null.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace VelroNo.Agent;

internal static class WindowsSoftwareCollector
{
    internal const int MaximumSoftwareRecords = 500;
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Returns null rather than a partial list when either registry view cannot be read, so callers
    /// can tell failure apart from an empty inventory.
    /// </summary>
    public static IReadOnlyList<SoftwareDescription>? Collect()
    {
        if (!TryReadView(RegistryView.Registry64,
                RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64",
                out IReadOnlyList<SoftwareDescription> registry64))
        {
            return null;
        }

        if (!TryReadView(RegistryView.Registry32, "x86", out IReadOnlyList<SoftwareDescription> registry32))
        {
            return null;
        }
        return Normalize(registry64.Concat(registry32));
    }

    internal static IReadOnlyList<SoftwareDescription> Normalize(IEnumerable<SoftwareDescription> records)
    {
        // Keyed by name, version, publisher and architecture joined with the unit-separator
        // character and upper-cased, so entries that differ only in letter case collapse. TryAdd
        // keeps the first one seen, so a 64-bit entry wins over an identical 32-bit one. The
        // install date is not part of the key.
        var unique = new Dictionary<string, SoftwareDescription>(StringComparer.Ordinal);
        foreach (SoftwareDescription record in records)
        {
            string? name = Clean(record.Name, 255);
            // Records whose name is blank after trimming are dropped entirely.
            if (name is null) continue;
            var normalized = new SoftwareDescription(name,
                Clean(record.Version, 100),
                Clean(record.Publisher, 190),
                CleanArchitecture(record.Architecture),
                NormalizeInstallDate(record.InstalledOn));
            string[] parts = [normalized.Name, normalized.Version ?? "", normalized.Publisher ?? "", normalized.Architecture ?? ""];
            string key = string.Join('\x1f', parts).ToUpperInvariant();
            unique.TryAdd(key, normalized);
        }

        // Sorting happens before the cap, so the 500 kept records are the first 500 in sorted
        // order.
        return unique.Values
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Publisher, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Version, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Architecture, StringComparer.OrdinalIgnoreCase)
            .Take(MaximumSoftwareRecords)
            .ToArray();
    }

    /// <summary>
    /// Accepts compact yyyyMMdd or yyyy-MM-dd and always returns yyyy-MM-dd, so an eight-digit
    /// value gains hyphens. Any other text, or an impossible value such as month 13, gives null.
    /// </summary>
    internal static string? NormalizeInstallDate(string? value)
    {
        string? clean = Clean(value, 32);
        if (clean is null) return null;
        if (DateOnly.TryParseExact(clean, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly compact))
        {
            return compact.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return DateOnly.TryParseExact(clean, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly iso)
            ? iso.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// A missing uninstall key counts as success with no records. Only access, security and IO
    /// errors make the read fail.
    /// </summary>
    private static bool TryReadView(RegistryView view, string architecture,
        out IReadOnlyList<SoftwareDescription> records)
    {
        var result = new List<SoftwareDescription>();
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null)
            {
                records = Array.Empty<SoftwareDescription>();
                return true;
            }
            foreach (string subKeyName in uninstall.GetSubKeyNames())
            {
                using RegistryKey? application = uninstall.OpenSubKey(subKeyName);
                // Hidden entries and entries without a display name are skipped here, before
                // normalization.
                if (application is null || IsHidden(application)) continue;
                string? name = Convert.ToString(application.GetValue("DisplayName"), CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(name)) continue;
                result.Add(new SoftwareDescription(name,
                    Convert.ToString(application.GetValue("DisplayVersion"), CultureInfo.InvariantCulture),
                    Convert.ToString(application.GetValue("Publisher"), CultureInfo.InvariantCulture),
                    architecture,
                    Convert.ToString(application.GetValue("InstallDate"), CultureInfo.InvariantCulture)));
            }
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            records = Array.Empty<SoftwareDescription>();
            return false;
        }
        records = result;
        return true;
    }

    /// <summary>
    /// An entry is hidden when SystemComponent is the integer 1 or when it names any non-blank
    /// ParentKeyName.
    /// </summary>
    private static bool IsHidden(RegistryKey key)
    {
        object? systemComponent = key.GetValue("SystemComponent");
        if (systemComponent is int value && value == 1) return true;
        string? parent = Convert.ToString(key.GetValue("ParentKeyName"), CultureInfo.InvariantCulture);
        return !string.IsNullOrWhiteSpace(parent);
    }

    /// <summary>
    /// Matching ignores case, but only the four listed names survive, so any other value becomes
    /// null.
    /// </summary>
    private static string? CleanArchitecture(string? value) => value?.ToLowerInvariant() switch
    {
        "x64" => "x64",
        "x86" => "x86",
        "arm64" => "arm64",
        "arm" => "arm",
        _ => null,
    };

    /// <summary>
    /// Trims the value, returns null for blank input, and truncates to the limit without splitting
    /// a surrogate pair. With a limit of 100, a high surrogate at index 99 is dropped, leaving 99
    /// characters.
    /// </summary>
    private static string? Clean(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string clean = value.Trim();
        if (clean.Length <= maximumLength) return clean;
        int length = maximumLength;
        if (char.IsHighSurrogate(clean[length - 1])) length--;
        return clean[..length];
    }
}
