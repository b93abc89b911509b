namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The escrowed FileVault personal recovery key and the last escrow error, one row per agent.
/// </summary>
public interface IFileVaultKeyStore
{
    Task SaveKeyAsync(Guid agentId, string encryptedKey, DateTime at, CancellationToken ct);
    Task SaveErrorAsync(Guid agentId, string error, DateTime at, CancellationToken ct);
    Task<FileVaultEscrowInfo?> GetAsync(Guid agentId, CancellationToken ct);
    /// <summary>The protected key, never decrypted here; null when none is stored.</summary>
    Task<string?> GetEncryptedKeyAsync(Guid agentId, CancellationToken ct);
}
