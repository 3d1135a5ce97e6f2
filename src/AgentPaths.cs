/*
 * Resolves where the agent keeps its files: one data directory is fixed at construction and every
 * settings, credential, device, update and log path is built from it. The release trust bundle is
 * the exception and is read from the application's own folder. EnsureDirectories creates the
 * folders these paths need before anything writes to them.
 */
namespace VelroNo.Agent;

internal sealed class AgentPaths
{
    public AgentPaths(string? dataDirectory = null)
    {
        // An explicit argument wins over VELRONO_AGENT_DATA_DIR, which wins over the common
        // application data folder; an empty string is not null, so it stops the chain.
        DataDirectory = dataDirectory
            ?? Environment.GetEnvironmentVariable("VELRONO_AGENT_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelroNo", "Agent");
    }

    public string DataDirectory { get; }
    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public string CredentialFile => Path.Combine(DataDirectory, "credential.dat");
    public string DeviceIdFile => Path.Combine(DataDirectory, "device-id");
    public string UpdateStateFile => Path.Combine(DataDirectory, "update-state.json");
    public string UpdateCacheDirectory => Path.Combine(DataDirectory, "updates");
    /// <summary>
    /// This is based on AppContext.BaseDirectory, so changing the data directory never moves the
    /// trust bundle.
    /// </summary>
    public string ReleaseTrustFile => Path.Combine(AppContext.BaseDirectory, "release-trust.json");
    public string LogFile => Path.Combine(DataDirectory, "logs", "agent.log");

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        // The logs folder has no property of its own, so it is taken as the parent folder of
        // LogFile.
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
        Directory.CreateDirectory(UpdateCacheDirectory);
    }
}
