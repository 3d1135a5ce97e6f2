/*
 * Checks settings validation and loading, the persistence of the device identity, and how the log
 * formats entries and moves a full file aside. Each test uses a fresh temporary data folder.
 */
namespace VelroNo.Agent.Tests;

public sealed class SettingsAndLogTests
{
    /// <summary>
    /// https is accepted for any host, http only for localhost, and a relative path never. The
    /// interval must lie from 15 to 1440 minutes inclusive.
    /// </summary>
    [Theory]
    [InlineData("https://inventory.example/api/v1/inventory/ingest", 15, true)]
    [InlineData("http://localhost:5080/api/v1/inventory/ingest", 1440, true)]
    [InlineData("http://inventory.example/api/v1/inventory/ingest", 60, false)]
    [InlineData("/api/v1/inventory/ingest", 60, false)]
    [InlineData("https://inventory.example/api/v1/inventory/ingest", 14, false)]
    [InlineData("https://inventory.example/api/v1/inventory/ingest", 1441, false)]
    public void SettingsAcceptOnlyASafeEndpointAndABoundedInterval(string endpoint, int intervalMinutes, bool valid)
    {
        Exception? refused = Record.Exception(() => AgentSettings.Validate(endpoint, intervalMinutes));

        Assert.Equal(valid, refused is null);
        Assert.True(valid || refused is ArgumentException);
    }

    [Fact]
    public void MissingOrDamagedSettingsFailWithAPlainMessage()
    {
        AgentPaths paths = new(Directory.CreateTempSubdirectory("agent-").FullName);
        Assert.Contains("not configured", Assert.Throws<InvalidOperationException>(() => AgentSettings.Load(paths)).Message);

        // Interval 5 is below the accepted range, so a settings file that exists but fails
        // validation reports invalid rather than not configured.
        File.WriteAllText(paths.SettingsFile, "{\"endpoint\":\"https://inventory.example/ingest\",\"intervalMinutes\":5}");
        Assert.Contains("invalid", Assert.Throws<InvalidOperationException>(() => AgentSettings.Load(paths)).Message);
    }

    [Fact]
    public void TheDeviceIdentityIsMadeOnceAndKept()
    {
        AgentPaths paths = new(Directory.CreateTempSubdirectory("agent-").FullName);

        // Two separate stores agree, so the identity is read back from the data folder rather than
        // held in memory.
        Assert.Equal(new DeviceIdentityStore(paths).GetOrCreate(), new DeviceIdentityStore(paths).GetOrCreate());
    }

    [Fact]
    public void TheLogKeepsOneLinePerEntry_AndMovesAFullFileAside()
    {
        AgentPaths paths = new(Directory.CreateTempSubdirectory("agent-").FullName);
        AgentLog log = new(paths);
        log.Warning("disk %1 full\r\nnext", 2001);
        // Pads the file, after the warning line, to within 100 bytes of 5 MiB, so the next entry
        // moves the old file to .1 and starts a new one.
        File.AppendAllText(paths.LogFile, new string('x', 5 * 1024 * 1024 - 100));

        log.Information("after the cap", 1001);

        // The %1 gains a space, and the CR and the LF each become a space, so the entry stays on
        // one line.
        Assert.Contains(" WARN 2001 disk % 1 full  next" + Environment.NewLine, File.ReadAllText(paths.LogFile + ".1"));
        Assert.EndsWith(" INFO 1001 after the cap" + Environment.NewLine, File.ReadAllText(paths.LogFile));
        Assert.Single(File.ReadAllLines(paths.LogFile));
    }
}
