namespace VelroNo.Agent;

internal sealed class DeviceIdentityStore
{
    private readonly AgentPaths _paths;

    public DeviceIdentityStore(AgentPaths paths) => _paths = paths;

    /// <summary>
    /// The identifier is made once, on first use, and read back from device-id ever after.
    /// </summary>
    public Guid GetOrCreate()
    {
        if (File.Exists(_paths.DeviceIdFile)) return Guid.Parse(File.ReadAllText(_paths.DeviceIdFile).Trim());
        Guid deviceId = Guid.NewGuid();
        _paths.EnsureDirectories();
        AtomicFile.WriteAllText(_paths.DeviceIdFile, deviceId.ToString("D") + Environment.NewLine);
        return deviceId;
    }
}
