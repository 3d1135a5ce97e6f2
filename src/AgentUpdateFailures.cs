/*
 * Three message-only exception types that let callers tell authentication, response and transient
 * update failures apart.
 */
namespace VelroNo.Agent;

internal sealed class AgentUpdateAuthenticationException(string message) : Exception(message);
internal sealed class AgentUpdateResponseException(string message) : Exception(message);
internal sealed class TransientAgentUpdateException(string message) : Exception(message);
