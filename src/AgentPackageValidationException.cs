using System.Security.Cryptography;

namespace VelroNo.Agent;

/// <summary>Validation failure before any package file is staged for install.</summary>
internal sealed class AgentPackageValidationException : Exception
{
    /// <summary>Initializes the exception.</summary>
    public AgentPackageValidationException(string message)
        : base(message) { }
}
