namespace Obmelor.Module.Bitlocker;

/// <summary>One agent's last known sync: what it should have, what was last sent and how that went.</summary>
public sealed record BitlockerSyncState(
    Guid AgentId,
    BitlockerSyncStatus Status,
    string? Detail,
    string? DesiredHash,
    DateTime? LastAppliedAt,
    DateTime? LastResultAt,
    string? CorrelationId);

/// <summary>How many agents stand at each sync status.</summary>
public sealed record BitlockerFleetStatus(IReadOnlyDictionary<BitlockerSyncStatus, int> SyncCounts);

/// <summary>Row access for <c>Mod_bitlocker_SyncState</c>, one row per agent.</summary>
public interface IBitlockerSyncStateStore
{
    Task<BitlockerSyncState?> GetAsync(Guid agentId, CancellationToken ct = default);

    Task<IReadOnlyDictionary<Guid, BitlockerSyncState>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct = default);

    /// <summary>Inserts or replaces the agent's row; a null clears the stored value.</summary>
    Task UpsertAsync(BitlockerSyncState state, CancellationToken ct = default);

    Task<BitlockerFleetStatus?> GetFleetStatusAsync(CancellationToken ct = default);
}
