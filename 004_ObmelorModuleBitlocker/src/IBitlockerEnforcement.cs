namespace Obmelor.Module.Bitlocker;

/// <summary>Compares an agent's reported volumes with its effective policy and sends the desired state when they differ.</summary>
public interface IBitlockerEnforcement
{
    /// <summary>
    /// Evaluates one agent and sends <c>bitlocker/apply</c> when it is not in the desired state, also after a
    /// failed apply of the same state. Used by the apply tool and by targeting changes.
    /// </summary>
    Task<BitlockerApplyOutcome> ReevaluateAsync(Guid agentId, CancellationToken ct);

    /// <summary>As <see cref="ReevaluateAsync"/>, but a desired state that already failed is not sent again
    /// until something changes. Used when an agent connects or reports.</summary>
    Task<BitlockerApplyOutcome> EvaluateAndApplyAsync(Guid agentId, CancellationToken ct);

    /// <summary>Re-evaluates every connected agent; returns how many applies were sent.</summary>
    Task<int> ReevaluateFleetAsync(CancellationToken ct);

    /// <summary>Sends the escrow acknowledgement under the agent's lock, so it never crosses an apply.</summary>
    Task AcknowledgeEscrowAsync(Guid agentId, IReadOnlyList<string> acceptedProtectorIds,
        Func<IReadOnlyList<string>, Task> sendAck, CancellationToken ct);
}
