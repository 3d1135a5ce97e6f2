/*
 * Builds one inventory report for a Windows machine from the first instance of five WMI classes,
 * the local network adapters and the results of the software, security, hardware-component and
 * update collectors. Raw WMI values arrive as strings and pass through Clean and the Parse
 * helpers, so blank, unparsable or placeholder values become null instead of failing the report.
 * The device-type and architecture mappings are pure functions of their input and need no WMI
 * access.
 */
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;

namespace VelroNo.Agent;

internal sealed class WindowsInventoryCollector : IInventoryCollector
{
    public InventoryReport Collect(Guid deviceId, int intervalMinutes)
    {
        // Each call names exactly the properties read below; asking GetValueOrDefault for a name
        // missing from that list would give null, not an error.
        Dictionary<string, string?> system = QueryOne("Win32_ComputerSystem", "Manufacturer", "Model", "PCSystemType", "TotalPhysicalMemory");
        Dictionary<string, string?> bios = QueryOne("Win32_BIOS", "SerialNumber");
        Dictionary<string, string?> product = QueryOne("Win32_ComputerSystemProduct", "UUID");
        Dictionary<string, string?> processor = QueryOne("Win32_Processor", "Name");
        Dictionary<string, string?> operatingSystem = QueryOne("Win32_OperatingSystem", "Caption", "Version", "BuildNumber", "OSArchitecture");
        uint? pcSystemType = ParseUInt(system.GetValueOrDefault("PCSystemType"));
        long? totalMemory = ParseLong(system.GetValueOrDefault("TotalPhysicalMemory"));
        Guid? hardwareUuid = ParseUsefulGuid(product.GetValueOrDefault("UUID"));
        string version = typeof(WindowsInventoryCollector).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        // The BIOS serial number goes into both the device and the hardware description, and a
        // blank OS caption falls back to Windows.
        return new InventoryReport(
            deviceId,
            DateTimeOffset.UtcNow,
            new AgentDescription(version, intervalMinutes),
            new DeviceDescription(
                Environment.MachineName,
                MapDeviceType(pcSystemType),
                Clean(bios.GetValueOrDefault("SerialNumber")),
                Clean(system.GetValueOrDefault("Manufacturer")),
                Clean(system.GetValueOrDefault("Model"))),
            new OperatingSystemDescription(
                Clean(operatingSystem.GetValueOrDefault("Caption")) ?? "Windows",
                Clean(operatingSystem.GetValueOrDefault("Version")),
                Clean(operatingSystem.GetValueOrDefault("BuildNumber")),
                MapArchitecture(Clean(operatingSystem.GetValueOrDefault("OSArchitecture")))),
            new HardwareDescription(
                hardwareUuid,
                Clean(bios.GetValueOrDefault("SerialNumber")),
                Clean(processor.GetValueOrDefault("Name")),
                totalMemory),
            GetNetworkInterfaces(),
            WindowsSoftwareCollector.Collect(),
            WindowsSecurityPostureCollector.Collect(),
            WindowsHardwareComponentCollector.Collect(),
            WindowsUpdateComplianceCollector.Collect());
    }

    /// <summary>
    /// PCSystemType 2 maps to laptop, 4 through 7 to server, and 1 and 3 to desktop; null, 0 and
    /// any other number give other, so this never actually returns null.
    /// </summary>
    internal static string? MapDeviceType(uint? pcSystemType) => pcSystemType switch
    {
        2 => "laptop",
        4 or 5 or 6 or 7 => "server",
        1 or 3 => "desktop",
        _ => "other"
    };

    /// <summary>
    /// The order of checks matters. "ARM64" also contains "ARM" and "64", and "64" is tested before
    /// "32" and "86". So "64-bit" gives x64, "32-bit" gives x86, an ARM text with "64" anywhere in
    /// it (such as "ARM 64-bit Processor") gives arm64, and anything unmatched gives null.
    /// </summary>
    internal static string? MapArchitecture(string? value)
    {
        if (value is null) return null;
        if (value.Contains("ARM64", StringComparison.OrdinalIgnoreCase)) return "arm64";
        // An ARM text without 64, such as ARM 32-bit Processor, stays arm.
        if (value.Contains("ARM", StringComparison.OrdinalIgnoreCase)) return value.Contains("64", StringComparison.OrdinalIgnoreCase) ? "arm64" : "arm";
        if (value.Contains("64", StringComparison.OrdinalIgnoreCase)) return "x64";
        if (value.Contains("32", StringComparison.OrdinalIgnoreCase) || value.Contains("86", StringComparison.OrdinalIgnoreCase)) return "x86";
        return null;
    }

    /// <summary>
    /// Returns a map with a key for every requested property, filled from the first instance only
    /// because of the early return; with no instances every value stays null. A WMI null comes back
    /// from Convert.ToString as an empty string, which Clean and the Parse helpers treat as
    /// missing.
    /// </summary>
    private static Dictionary<string, string?> QueryOne(string className, params string[] properties)
    {
        Dictionary<string, string?> result = properties.ToDictionary(property => property, _ => (string?)null, StringComparer.Ordinal);
        using ManagementObjectSearcher searcher = new($"SELECT {string.Join(',', properties)} FROM {className}");
        using ManagementObjectCollection instances = searcher.Get();
        foreach (ManagementObject instance in instances)
        {
            using (instance)
            {
                foreach (string property in properties)
                    result[property] = Convert.ToString(instance[property], CultureInfo.InvariantCulture);
                return result;
            }
        }
        return result;
    }

    /// <summary>
    /// Skips loopback adapters and sorts by name ignoring case before the cap of 32, so the kept
    /// adapters are the first 32 by name. Each adapter lists at most 32 distinct IPv4 or IPv6
    /// addresses, leaving out IPv6 link-local ones.
    /// </summary>
    private static IReadOnlyList<NetworkInterfaceDescription> GetNetworkInterfaces()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderBy(network => network.Name, StringComparer.OrdinalIgnoreCase)
            .Take(32)
            .Select(network => new NetworkInterfaceDescription(
                network.Name,
                FormatMac(network.GetPhysicalAddress()),
                network.GetIPProperties().UnicastAddresses
                    .Select(address => address.Address)
                    .Where(address => address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6)
                    .Where(address => !address.IsIPv6LinkLocal)
                    .Select(address => address.ToString())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(32)
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Each byte becomes two upper-case hex digits joined by colons, so bytes 0x00 0x1A 0x2B give
    /// 00:1A:2B; an adapter without a physical address gives null.
    /// </summary>
    private static string? FormatMac(PhysicalAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        return bytes.Length == 0 ? null : string.Join(':', bytes.Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static uint? ParseUInt(string? value) => uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint result) ? result : null;
    /// <summary>
    /// Negative values and values beyond long.MaxValue give null.
    /// </summary>
    private static long? ParseLong(string? value) => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result) && result >= 0 ? result : null;

    /// <summary>
    /// Unparsable text, Guid.Empty and the GUID made of all F digits all give null, so none of them
    /// reaches the hardware description.
    /// </summary>
    private static Guid? ParseUsefulGuid(string? value)
    {
        return Guid.TryParse(value, out Guid result) && result != Guid.Empty && result != Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF") ? result : null;
    }
}
