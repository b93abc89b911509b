namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Encrypt-and-manage: starts BitLocker by a policy on an agent whose operating-system volume is fully decrypted and
/// ready, and follows the encryption to its end.
/// </summary>
public interface IBitlockerEncryptAndManage
{
    Task<BitlockerProtectPlan> PlanAsync(Guid agentId, CancellationToken ct);

    Task<BitlockerProtectResult> EncryptAsync(Guid agentId, BitlockerProtectRequest request, string user, CancellationToken ct);

    /// <summary>Moves the running encryptions on from the agents' last status; returns how many still run.</summary>
    Task<int> UpdateProgressAsync(CancellationToken ct);
}
