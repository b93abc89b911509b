using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// Persists each agent's restart state.
/// </summary>
public interface IRestartAgentStateStore
{
    /// <summary>An agent's state.</summary>
    Task<RestartAgentStateRecord?> GetAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>The states of many agents, keyed by agent.</summary>
    Task<IReadOnlyDictionary<Guid, RestartAgentStateRecord>> GetManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct);

    /// <summary>
    /// Every recorded state, for the tile counts that have to describe
    /// the whole fleet rather than one page of it.
    /// </summary>
    Task<IReadOnlyList<RestartAgentStateRecord>> GetAllAsync(CancellationToken ct);

    /// <summary>
    /// The number of agents that restarted at or after
    /// <paramref name="since"/>.
    /// </summary>
    Task<int> CountRestartedSinceAsync(DateTimeOffset since, CancellationToken ct);

    /// <summary>
    /// Persists the state reported by an agent.
    /// </summary>
    Task<bool> SaveAsync(Guid agentId, RestartStateReport report, CancellationToken ct);

    /// <summary>Recent transitions for one agent.</summary>
    Task<IReadOnlyList<RestartAgentEvent>> GetEventsAsync(Guid agentId, int take, CancellationToken ct = default);

    /// <summary>
    /// Records that an agent acknowledged a policy.
    /// </summary>
    Task SaveAckAsync(Guid agentId, RestartPolicyAck ack, DateTimeOffset at, CancellationToken ct);

    /// <summary>
    /// Records that an operator unlock was relayed to this exact agent.
    /// Null clears the marker.
    /// </summary>
    Task SetUnlockSentAsync(Guid agentId, DateTimeOffset? at, CancellationToken ct);
}
