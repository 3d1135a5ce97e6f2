/*
 * Immutable update-check result: eligibility, reason, rollout ring, optional release and a recheck
 * delay in seconds.
 */
namespace VelroNo.Agent;

internal sealed record AgentUpdateEligibilityResult(
    bool Eligible,
    string Reason,
    string RolloutRing,
    AgentUpdateRelease? Release,
    int CheckAfterSeconds
);
