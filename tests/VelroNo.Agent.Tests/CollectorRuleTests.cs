/*
 * Pins the rules the Windows collectors use to turn raw readings into report values: cleaning and
 * capping the software list, mapping reported codes to labels, parsing hotfix dates and reading
 * WMI values. Every test calls a static helper directly with fixed input, so none depends on the
 * machine it runs on.
 */
namespace VelroNo.Agent.Tests;

public sealed class CollectorRuleTests
{
    [Fact]
    public void SoftwareIsCleanedDeduplicatedSortedAndCapped()
    {
        // Builds 254 'n' characters followed by one character that takes two UTF-16 code units.
        // The four-record check below expects the 254 'n' characters alone, so the cut drops the
        // whole pair rather than splitting it.
        string longName = new string('n', 254) + "\U0001F600";
        IEnumerable<SoftwareDescription> records =
        [
            new("  Zeta Tool ", "1.0", "Zeta", "X64", "20240315"),
            new("zeta tool", "1.0", "ZETA", "x64", null),
            new(" ", "1.0", "Blank", "x64", null),
            new(longName, null, null, "itanium", "15/03/2024"),
            .. Enumerable.Range(0, 600).Select(index => new SoftwareDescription($"App {index:D3}", null, null, "x86", "2024-03-15")),
        ];

        // Of the 604 input records, the blank name is dropped and the two Zeta spellings merge,
        // leaving 602. The result has exactly the cap's count and starts at App 000, so the cap
        // keeps the front of the sorted list.
        IReadOnlyList<SoftwareDescription> software = WindowsSoftwareCollector.Normalize(records);

        Assert.Equal(WindowsSoftwareCollector.MaximumSoftwareRecords, software.Count);
        Assert.Equal("App 000", software[0].Name);
        Assert.Equal("2024-03-15", software[0].InstalledOn);
        Assert.DoesNotContain(software, item => item.Name.StartsWith('z') || item.Name.StartsWith('n'));
        // With only the first four records, the blank name is dropped. The two Zeta entries, which
        // differ in case and spacing, merge into one carrying the first's trimmed values, X64
        // becomes x64 and a compact date becomes yyyy-MM-dd. An unknown architecture or a
        // day-first date becomes null. The n name sorts ahead of Zeta, which an ordinal comparison
        // would not do.
        IReadOnlyList<SoftwareDescription> few = WindowsSoftwareCollector.Normalize(records.Take(4));
        Assert.Equal([new(new string('n', 254), null, null, null, null), new("Zeta Tool", "1.0", "Zeta", "x64", "2024-03-15")], few);
    }

    [Theory]
    [InlineData("64-bit", "x64")]
    [InlineData("ARM64", "arm64")]
    [InlineData("ARM 64-bit Processor", "arm64")]
    [InlineData("32-bit", "x86")]
    [InlineData("Itanium", null)]
    public void TheOperatingSystemArchitectureIsMapped(string reported, string? expected)
        => Assert.Equal(expected, WindowsInventoryCollector.MapArchitecture(reported));

    [Theory]
    [InlineData(2u, "laptop")]
    [InlineData(7u, "server")]
    [InlineData(3u, "desktop")]
    [InlineData(null, "other")]
    public void TheSystemTypeIsMapped(uint? pcSystemType, string expected)
        => Assert.Equal(expected, WindowsInventoryCollector.MapDeviceType(pcSystemType));

    /// <summary>
    /// Protection value 1 gives protected whatever the conversion value is. Otherwise the
    /// conversion value picks the label, so 0 with 1 reads unknown.
    /// </summary>
    [Theory]
    [InlineData(1u, 1u, "protected")]
    [InlineData(0u, 1u, "unknown")]
    [InlineData(null, 2u, "encrypting")]
    [InlineData(0u, 5u, "paused")]
    [InlineData(0u, 0u, "unprotected")]
    public void BitLockerStatusIsMapped(uint? protection, uint? conversion, string expected)
        => Assert.Equal(expected, WindowsSecurityPostureCollector.MapBitLockerStatus(protection, conversion));

    [Theory]
    [InlineData("3/4/2024", "2024-03-04")]
    [InlineData("01da6e0d5f4c8000", "2024-03-04")]
    [InlineData("2024-03-04", "2024-03-04")]
    [InlineData("last tuesday", null)]
    public void HotfixDatesAreParsed(string value, string? expected)
        => Assert.Equal(expected, WindowsSecurityPostureCollector.ParseHotfixDate(value)?.ToString("yyyy-MM-dd"));

    [Fact]
    public void WmiValuesAreReadAsTheCollectorsExpect()
    {
        Assert.Equal([true, false, null, null], new object?[] { 1, false, 2, "on" }.Select(WindowsSecurityPostureCollector.ParseEnabled));
        // Gives the second value as a share of the first: 42000 of 50000 gives 84. A higher second
        // value stops at 100, and a zero first value gives null instead of a division.
        Assert.Equal(84, WindowsHardwareComponentCollector.BatteryHealth(50000, 42000));
        Assert.Equal(100, WindowsHardwareComponentCollector.BatteryHealth(50000, 60000));
        Assert.Null(WindowsHardwareComponentCollector.BatteryHealth(0, 42000));
        Assert.Equal("DEL", WindowsHardwareComponentCollector.Decode(new ushort[] { 68, 0, 69, 76, 0, 0 }));
        Assert.Null(WindowsHardwareComponentCollector.Decode(new ushort[] { 0, 32 }));
        Assert.Null(WindowsHardwareComponentCollector.Decode("DEL"));
        Assert.Equal(["critical", "unspecified"], new[] { " Critical ", "urgent" }.Select(WindowsUpdateComplianceCollector.NormalizeSeverity));
    }
}
