namespace Obmelor.Module.Power;

/// <summary>Sends the module's envelopes to a connected agent over <see cref="IAgentCommandChannel"/>.</summary>
public interface IPowerSender
{
    /// <summary>
    /// Ask the agent for its current power values. No wire message goes to a host that is not
    /// power-licensed or has no effective policy.
    /// </summary>
    Task<PowerSendOutcome> SendStatusAsync(Guid agentId, CancellationToken ct);

    /// <summary>
    /// Apply the host's effective policy, marking it <see cref="PowerSyncStatus.Applying"/>
    /// until its report arrives.
    /// </summary>
    Task<PowerSendOutcome> SendApplyAsync(Guid agentId, string requestedBy, CancellationToken ct);

    /// <summary>
    /// Apply the policy to every Connected power-licensed host. Re-reads the policy and assignments
    /// fresh and evaluates hosts in parallel; a failed send does not stop the others. A host with no
    /// policy is sent nothing; returns what ran.
    /// </summary>
    Task<PowerApplySummary> ApplyToConnectedAgentsAsync(string requestedBy, CancellationToken ct);
}
