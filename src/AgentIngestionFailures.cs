namespace VelroNo.Agent;

/// <summary>
/// Failures of this type are retried by the worker; the other two end the cycle at once.
/// </summary>
internal sealed class TransientIngestionException(string message) : Exception(message);
internal sealed class AgentAuthenticationException(string message) : Exception(message);
internal sealed class AgentReportRejectedException(string message) : Exception(message);
