namespace Obmelor.Module.Restart;

/// <summary>
/// Read-only access to the DEK-bound columns the module reads. INSTALL OWNS <c>secrets</c>; this
/// module declares one table and no key material, and resolving <c>secrets.PLATFORM_BACKUP_PASSPHRASE</c>
/// through <c>WrappingService</c> would be creating a second wrapping surface. The host supplies the
/// implementation because it already reads these tables for recovery and install.
/// </summary>
public interface IRestartUnlockKeys
{
    /// <summary>
    /// The moment the agent escrowed its keys, as its own ISO-8601 text, or null when it never has.
    /// The console compares this to the policy's fingerprints and reports stale keys; the module
    /// never parses it, because both sides sort and compare it as opaque UTC text.
    /// </summary>
    Task<string?> GetEscrowedAtAsync(Guid agentId, CancellationToken ct);

    /// <summary>
    /// Decrypts the PLATFORM passphrase and returns the two wrapped-blob columns exactly as stored,
    /// base64-encoded, together with the key fingerprint.
    /// </summary>
    Task<(string AnchorWrappedB64, string ScopeWrappedB64, string Fingerprint)> ReadAsync(Guid agentId, CancellationToken ct);
}
