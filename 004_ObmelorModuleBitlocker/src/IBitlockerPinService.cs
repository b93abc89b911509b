using System.Security.Claims;

namespace Obmelor.Module.Bitlocker;

public enum BitlockerPinOutcome
{
    Set,
    Cleared,
    /// <summary>A PIN is 4 to 20 digits.</summary>
    Invalid,
    NotFound,
    Forbidden,
    Revealed,
    /// <summary>The reveal could not be audited, so the PIN was withheld.</summary>
    AuditFailed
}

/// <summary>The answer of a PIN call; <see cref="Pin"/> only on <see cref="BitlockerPinOutcome.Revealed"/>.</summary>
public sealed record BitlockerPinResult(BitlockerPinOutcome Outcome, string? Pin = null)
{
    // The PIN is never printed.
    public override string ToString() => $"BitlockerPinResult {{ Outcome = {Outcome} }}";
}

/// <summary>The body that sets (or, with null, clears) a PIN.</summary>
public sealed record BitlockerPinRequest(string? Pin);

/// <summary>
/// TPM+PIN start-up PINs: a policy's and an agent's own override, kept encrypted, set (audited, enforcement runs
/// again) and revealed with bitlocker.pin.reveal (audited first: no audit, no PIN).
/// </summary>
public interface IBitlockerPinService
{
    Task<BitlockerPinResult> SetPolicyPinAsync(long policyId, string? pin, string user, CancellationToken ct);

    Task<BitlockerPinResult> SetAgentPinAsync(Guid agentId, string? pin, string user, CancellationToken ct);

    Task<BitlockerPinResult> RevealPolicyPinAsync(long policyId, ClaimsPrincipal user, CancellationToken ct);

    Task<BitlockerPinResult> RevealAgentPinAsync(Guid agentId, ClaimsPrincipal user, CancellationToken ct);
}
