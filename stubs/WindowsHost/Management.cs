// Stand-in for System.Management (WMI) on builds that do not run on Windows: only the members that
// the collectors call, answering from StandInHost. Not part of the agent on Windows.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using VelroNo.Agent;

namespace System.Management;

internal sealed partial class ManagementObjectSearcher : IDisposable
{
    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string query) : this(@"root\CIMV2", query) { }

    public ManagementObjectSearcher(string scope, string query)
    {
        _scope = scope;
        _query = query;
    }

    /// <summary>Reads the class and the property list from "SELECT a,b FROM Class".</summary>
    public ManagementObjectCollection Get()
    {
        Match match = QueryPattern().Match(_query);
        if (!match.Success) throw new ArgumentException("Unsupported WQL query: " + _query);
        string[] properties = match.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries);
        return new ManagementObjectCollection(StandInHost.Instances(_scope, match.Groups[2].Value)
            .Select(instance => new ManagementObject(properties.ToDictionary(name => name, instance.GetValueOrDefault)))
            .ToArray());
    }

    public void Dispose() { }

    [GeneratedRegex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QueryPattern();
}

internal sealed class ManagementObjectCollection(IReadOnlyList<ManagementObject> items) : IEnumerable<ManagementObject>, IDisposable
{
    public IEnumerator<ManagementObject> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

/// <summary>Holds the selected properties only; asking for another one throws.</summary>
internal sealed class ManagementObject(Dictionary<string, object?> properties) : IDisposable
{
    public object? this[string propertyName] => properties[propertyName];
    public void Dispose() { }
}

internal static class ManagementDateTimeConverter
{
    /// <summary>
    /// Parses a DMTF date, "yyyyMMddHHmmss.ffffff" and the UTC offset in minutes ("+060"), to
    /// local time.
    /// </summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        DateTime time = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        int offsetMinutes = int.Parse(dmtfDate[21..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return new DateTimeOffset(time, TimeSpan.FromMinutes(offsetMinutes)).LocalDateTime;
    }
}
