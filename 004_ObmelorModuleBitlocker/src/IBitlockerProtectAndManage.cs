namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Protect-and-manage: turns protection on for an agent whose operating-system volume is encrypted but
/// unprotected, waits for the new recovery key's escrow, and records the operation; with the policy's
/// AutoProtect, the automatic path does the same for the fleet, at most <c>MaxAutoConcurrent</c> at a time.
/// </summary>
public interface IBitlockerProtectAndManage
{
    Task<BitlockerProtectPlan> PlanAsync(Guid agentId, CancellationToken ct);

    Task<BitlockerProtectResult> ProtectAsync(Guid agentId, BitlockerProtectRequest request, string user, CancellationToken ct);

    /// <summary>Moves the running operations on, then starts automatic ones; returns how many were started.</summary>
    Task<int> RunAutoAsync(CancellationToken ct);
}
