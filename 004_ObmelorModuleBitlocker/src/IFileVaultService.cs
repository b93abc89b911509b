namespace Obmelor.Module.Bitlocker;

/// <summary>What the "Rotate FileVault personal recovery key" button can do.</summary>
public enum FileVaultRotateOutcome
{
    /// <summary>
    /// Means queued for the agent, not that the rotation succeeded; the result arrives later as an
    /// agent message.
    /// </summary>
    Sent,
    /// <summary>No escrowed key and no password - there is nothing the agent could do.</summary>
    NothingToRotateWith,
    /// <summary>The stored value is not a recovery key - refuse rather than blank the escrow.</summary>
    NotARecoveryKey,
    /// <summary>The command could not be queued for the agent.</summary>
    SendFailed,
    /// <summary>The caller may not manage FileVault keys.</summary>
    Forbidden
}

/// <summary>What the "Reveal FileVault recovery key" button can do.</summary>
public enum FileVaultRevealOutcome
{
    Revealed,
    Forbidden,
    ReasonRequired,
    NotFound,
    DecryptFailed,
    /// <summary>The read was <em>not</em> recorded in the audit log, so the key was withheld.</summary>
    AuditFailed
}

/// <summary>
/// RecoveryKey is set only with Revealed; every other outcome leaves it null.
/// </summary>
public sealed record FileVaultRevealResult(FileVaultRevealOutcome Outcome, string? RecoveryKey = null)
{
    /// <summary>Prints the outcome only, never the key.</summary>
    public override string ToString() => $"{Outcome}";
}

/// <summary>
/// Request bodies of the FileVault endpoints. <c>Secret</c> is held only long enough to be
/// forwarded to the agent - it is never stored anywhere and never appears in a log.
/// </summary>
public sealed record FileVaultRotateRequest(string? Username, string? Secret)
{
    /// <summary>Prints the username only, never the secret.</summary>
    public override string ToString() => "Username=" + Username;
}

/// <summary>
/// Reason is checked by the service, so an empty or blank value reaches it and is refused there
/// with ReasonRequired.
/// </summary>
public sealed record FileVaultRevealRequest(string Reason);

/// <summary>
/// FileVault escrow reads, key rotation and the audited reveal used by the Mac tab.
/// </summary>
public interface IFileVaultService
{
    Task<FileVaultRotateOutcome> RotateAsync(Guid agentId, string? username, string? secret, System.Security.Claims.ClaimsPrincipal? user, CancellationToken ct);
    Task<FileVaultRevealResult> RevealAsync(Guid agentId, string? reason, System.Security.Claims.ClaimsPrincipal? user, CancellationToken ct);
    Task<FileVaultEscrowInfo?> GetEscrowAsync(Guid agentId, CancellationToken ct);
}
