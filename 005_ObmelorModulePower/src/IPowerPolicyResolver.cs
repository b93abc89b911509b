namespace Obmelor.Module.Power;

/// <summary>
/// The one place that turns a host's inputs into a <see cref="PowerEffectivePolicy"/> — used by
/// the status/apply senders, the enforcement job, and the view. Nothing re-does this merge.
/// </summary>
public interface IPowerPolicyResolver
{
    /// <summary>
    /// Resolves one host's effective policy; the result carries no managed measures when no
    /// assignment reaches the host.
    /// </summary>
    Task<PowerEffectivePolicy> ResolveAsync(Guid agentId, CancellationToken ct);

    /// <summary>One pass over every policy/assignment and each agent's tags — for sending to N hosts.</summary>
    Task<IReadOnlyDictionary<Guid, PowerEffectivePolicy>> ResolveManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
}
