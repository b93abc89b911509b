namespace Obmelor.Module.Bitlocker;

/// <summary>Row access for <c>Mod_bitlocker_ProtectOps</c>, one row per agent.</summary>
public interface IBitlockerProtectOpStore
{
    Task<BitlockerProtectOp?> GetAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>The operations of a kind still running.</summary>
    Task<IReadOnlyList<BitlockerProtectOp>> GetRunningAsync(string kind, CancellationToken ct = default);

    Task UpsertAsync(BitlockerProtectOp op, CancellationToken ct = default);
}
