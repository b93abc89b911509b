namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The one place that turns assignments and overrides into a <see cref="BitlockerEffectivePolicy"/>, for
/// enforcement, the tools and the views.
/// </summary>
public interface IBitlockerPolicyResolver
{
    Task<BitlockerEffectivePolicy> ResolveAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>One pass over the policies, assignments and overrides for many agents.</summary>
    Task<IReadOnlyDictionary<Guid, BitlockerEffectivePolicy>> ResolveManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default);
}
