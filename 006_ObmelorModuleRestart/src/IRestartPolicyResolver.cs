using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// Resolves the restart policy in force for agents.
/// </summary>
public interface IRestartPolicyResolver
{
    /// <summary>
    /// Resolves the effective policy of many agents at once, keyed by
    /// agent.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, RestartEffectivePolicy>> ResolveManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
}
