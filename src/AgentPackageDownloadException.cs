namespace VelroNo.Agent;

/// <summary>Failure while downloading the package from a resolved release asset.</summary>
internal sealed class AgentPackageDownloadException : Exception
{
    /// <summary>Initializes the exception.</summary>
    public AgentPackageDownloadException(string message)
        : base(message) { }
}
