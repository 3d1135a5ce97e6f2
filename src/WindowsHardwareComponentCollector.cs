/*
 * Queries WMI for disks, graphics adapters, monitors and batteries, turns each row into a
 * HardwareComponentDescription, and returns them sorted by category and then by name. Query copies
 * each row into a dictionary of the requested properties. The Clean, Parse and Decode helpers turn
 * raw values into trimmed strings or range-checked numbers, giving null for anything missing or
 * unusable. An exception anywhere, including one class failing to query, makes the whole
 * collection return null instead of a partial list.
 */
using System.Globalization;
using System.Management;

namespace VelroNo.Agent;

internal static class WindowsHardwareComponentCollector
{
    /// <summary>
    /// Four classes of at most 16 rows each give at most 64 items, so with these queries the cap
    /// never removes anything.
    /// </summary>
    internal const int MaximumComponents = 64;

    internal static IReadOnlyList<HardwareComponentDescription>? Collect()
    {
        try
        {
            List<HardwareComponentDescription> result = [];
            // Query reads every row before Take(16) limits the output; Model fills both the name
            // (with a fallback) and the model field.
            result.AddRange(Query(
                    @"root\CIMV2",
                    "Win32_DiskDrive",
                    "Model", "Manufacturer", "SerialNumber", "Size", "FirmwareRevision", "Status")
                .Take(16)
                .Select(row => new HardwareComponentDescription(
                    "disk",
                    Clean(row["Model"]) ?? "Physical disk",
                    Clean(row["Manufacturer"]),
                    Clean(row["Model"]),
                    Clean(row["SerialNumber"]),
                    ParseLong(row["Size"]),
                    Clean(row["FirmwareRevision"]),
                    null,
                    null,
                    null,
                    Clean(row["Status"]))));
            result.AddRange(Query(
                    @"root\CIMV2",
                    "Win32_VideoController",
                    "Name", "AdapterCompatibility", "DriverVersion", "AdapterRAM", "Status")
                .Take(16)
                .Select(row => new HardwareComponentDescription(
                    "graphics",
                    Clean(row["Name"]) ?? "Graphics adapter",
                    Clean(row["AdapterCompatibility"]),
                    Clean(row["Name"]),
                    null,
                    ParseLong(row["AdapterRAM"]),
                    null,
                    Clean(row["DriverVersion"]),
                    null,
                    null,
                    Clean(row["Status"]))));
            // WmiMonitorID lives in root\wmi and returns its text fields as UInt16 arrays, hence
            // Decode; an Active value that is missing or cannot be parsed is reported as
            // "inactive".
            result.AddRange(Query(
                    @"root\wmi",
                    "WmiMonitorID",
                    "Active", "ManufacturerName", "UserFriendlyName", "SerialNumberID")
                .Take(16)
                .Select(row => new HardwareComponentDescription(
                    "monitor",
                    Decode(row["UserFriendlyName"]) ?? "Monitor",
                    Decode(row["ManufacturerName"]),
                    Decode(row["UserFriendlyName"]),
                    Decode(row["SerialNumberID"]),
                    null,
                    null,
                    null,
                    null,
                    null,
                    ParseBool(row["Active"]) is true ? "active" : "inactive")));
            result.AddRange(Query(
                    @"root\CIMV2",
                    "Win32_Battery",
                    "Name", "DeviceID", "DesignCapacity", "FullChargeCapacity", "EstimatedChargeRemaining", "Status")
                .Take(16)
                .Select(row => new HardwareComponentDescription(
                    "battery",
                    Clean(row["Name"]) ?? "Battery",
                    null,
                    Clean(row["Name"]),
                    Clean(row["DeviceID"]),
                    null,
                    null,
                    null,
                    BatteryHealth(ParseLong(row["DesignCapacity"]), ParseLong(row["FullChargeCapacity"])),
                    ParsePercent(row["EstimatedChargeRemaining"]),
                    Clean(row["Status"]))));
            // Categories sort ordinally (battery, disk, graphics, monitor), and names sort
            // case-insensitively within each category.
            return result
                .OrderBy(item => item.Category, StringComparer.Ordinal)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Take(MaximumComponents)
                .ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Worked example: design 50000 and full 42500 give 85, while full 52000 gives 104, clamped to
    /// 100. A null or zero design gives null and avoids division by zero. Math.Round rounds halves
    /// to even, so 84.5 becomes 84.
    /// </summary>
    internal static int? BatteryHealth(long? design, long? full)
    {
        if (design is null or <= 0 || full is null or < 0)
        {
            return null;
        }

        return (int)Math.Clamp(Math.Round(full.Value * 100.0 / design.Value), 0, 100);
    }

    internal static string? Decode(object? value)
    {
        // WMI character ranges return UInt16 values, not bytes. UTF-16LE
        // conversion would insert U+0000 between ordinary ASCII letters.
        if (value is not ushort[] words)
        {
            return null;
        }

        // Every zero word is removed, not only trailing padding, and each remaining word is cast
        // straight to a char; text that is empty after trimming becomes null.
        string text = new string(
            words
                .Where(word => word is not 0)
                .Select(word => (char)word)
                .ToArray())
            .Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Builds a WQL SELECT of exactly the listed properties; each ManagementObject is disposed once
    /// its values have been copied into the dictionary.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(
        string scope,
        string className,
        params string[] properties)
    {
        List<Dictionary<string, object?>> result = [];
        using ManagementObjectSearcher searcher = new(scope, "SELECT " + string.Join(',', properties) + " FROM " + className);
        using ManagementObjectCollection collection = searcher.Get();
        foreach (ManagementObject item in collection)
        {
            using (item)
            {
                // Keys are compared ordinally, so callers must index rows with the exact property
                // names passed in.
                result.Add(properties.ToDictionary(
                    property => property,
                    property => item[property],
                    StringComparer.Ordinal));
            }
        }

        return result;
    }

    private static string? Clean(object? value)
    {
        // A null value converts to an empty string, so missing properties end up as null here.
        string? text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Negative numbers, text and values above long.MaxValue all fail this check and become null.
    /// </summary>
    private static long? ParseLong(object? value) =>
        long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out long number) && number >= 0
            ? number : null;

    /// <summary>
    /// Only whole numbers from 0 to 100 inclusive are kept.
    /// </summary>
    private static int? ParsePercent(object? value) =>
        int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int number) && number is >= 0 and <= 100
            ? number : null;

    /// <summary>
    /// Accepts a real bool or text such as "True" or "false", with case ignored; anything else
    /// becomes null.
    /// </summary>
    private static bool? ParseBool(object? value) =>
        value is bool boolean ? boolean :
        bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out bool parsed) ? parsed : null;
}
