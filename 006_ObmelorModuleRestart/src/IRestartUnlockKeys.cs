namespace Obmelor.Module.Restart;

/// <summary>
/// Read-only access to the escrowed FileVault recovery keys the module hands out for an
/// unattended pre-boot restart. The keys live in the FileVault module's table and stay
/// encrypted at rest; the host decrypts one only inside <see cref="ReadAsync"/>.
/// </summary>
public interface IRestartUnlockKeys
{
    /// <summary>
    /// The moment the agent's key was escrowed, as the FileVault module stores it
    /// (<c>yyyy/MM/dd HH:mm:ss</c>), or null when there is no key to offer.
    /// </summary>
    Task<string?> GetEscrowedAtAsync(Guid agentId, CancellationToken ct);

    /// <summary>
    /// The decrypted key and its escrow time, or a problem (<c>NoEscrowedKey</c>,
    /// <c>DecryptFailed</c>) and no key.
    /// </summary>
    Task<(string? Key, string? EscrowedAt, string? Problem)> ReadAsync(Guid agentId, CancellationToken ct);
}
