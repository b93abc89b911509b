using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>The server's copy of what each agent last reported about its shortcuts.</summary>
public interface IShortcutsAgentStateStore
{
    /// <summary>One agent's agent-level state; null until it reports.</summary>
    Task<ShortcutAgentStateRecord?> GetAsync(Guid agentId, CancellationToken ct);

    /// <summary>The agent-level states of many agents; agents that never reported are absent.</summary>
    Task<IReadOnlyDictionary<Guid, ShortcutAgentStateRecord>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);

    /// <summary>Every agent-level state, for the fleet summary.</summary>
    Task<IReadOnlyList<ShortcutAgentStateRecord>> GetAllAsync(CancellationToken ct);

    /// <summary>The item states of the given agents.</summary>
    Task<IReadOnlyList<ShortcutItemStateRecord>> GetItemsAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);

    /// <summary>Replaces the agent's state and item states with a report, stamped <paramref name="at"/>.</summary>
    Task SaveAsync(Guid agentId, ShortcutsStateReport report, DateTimeOffset at, CancellationToken ct);
}
