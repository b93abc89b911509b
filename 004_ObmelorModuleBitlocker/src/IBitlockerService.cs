using System.Security.Claims;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// BitLocker actions on one agent that need the caller: the audited recovery-key reveal.
/// </summary>
public interface IBitlockerService
{
    Task<BitlockerRevealResult> RevealAsync(Guid agentId, string protectorId, string reason, ClaimsPrincipal user, CancellationToken ct);
}
