namespace VelroNo.Agent;

/// <summary>
/// Carries the one-shot mode from the host entry point to the worker. Scheduled Windows tasks must report truthful
/// status and never restart forever merely because a previous cycle failed.
/// </summary>
internal sealed class AgentRunMode
{
    public AgentRunMode(bool runOnce) => RunOnce = runOnce;

    public bool RunOnce { get; }
    /// <summary>
    /// Stays 0 unless the worker marks a failed one-shot cycle.
    /// </summary>
    public int ExitCode { get; set; }
}
