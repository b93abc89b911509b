namespace Obmelor.Module.Power;

/// <summary>Sync-held state per agent. Memory-only (Validation §3): lost on restart, gone for good on uninstall.</summary>
public interface IPowerSyncStateStore
{
    /// <summary>
    /// Null when nothing is held for this agent since the server started.
    /// </summary>
    Task<PowerSyncState?> GetAsync(Guid agentId, CancellationToken ct);
    /// <summary>One read for the whole fleet — Overview and the settings list must not query one agent at a time.</summary>
    Task<IReadOnlyDictionary<Guid, PowerSyncState>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
    /// <summary>
    /// Inserts or replaces the single entry kept per agent.
    /// </summary>
    Task UpsertAsync(PowerSyncState state, CancellationToken ct);
}
