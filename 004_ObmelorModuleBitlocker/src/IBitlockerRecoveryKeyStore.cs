using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// One recovery key as the agent escrows it: the encrypted blob exactly as the
/// agent sent it. The server only ever stores and serves this.
/// </summary>
public sealed record BitlockerEncryptedKey(string MountPoint, string ProtectorId, string EncryptedRecoveryPassword)
{
    // The encrypted blob is never printed.
    public override string ToString() =>
        $"BitlockerEncryptedKey {{ MountPoint = {MountPoint}, ProtectorId = {ProtectorId}, EncryptedRecoveryPassword = *** }}";
}

/// <summary>Grid-safe escrow metadata — no blob, no volume serial.</summary>
public sealed record BitlockerRecoveryKeyInfo(
    Guid AgentId,
    string MountPoint,
    string ProtectorId,
    DateTime EscrowedAt,
    DateTime LastVerifiedAt);

/// <summary>
/// Row access for the module-owned <c>Mod_bitlocker_RecoveryKeys</c> table.
/// The key blob is never logged.
/// </summary>
public interface IBitlockerRecoveryKeyStore
{
    /// <summary>
    /// Upserts every key atomically; returns the ProtectorIds stored. Re-sending
    /// the same protector is harmless.
    /// </summary>
    Task<IReadOnlyList<string>> SaveEscrowAsync(
        Guid agentId, IReadOnlyList<BitlockerEncryptedKey> keys, DateTime at, CancellationToken ct);

    /// <summary>An agent's escrowed keys, grid-safe (no blobs, no volume serials).</summary>
    Task<IReadOnlyList<BitlockerRecoveryKeyInfo>> GetKeysAsync(Guid agentId, CancellationToken ct);

    /// <summary>The escrowed keys of several agents in one query, grouped by agent.</summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<BitlockerRecoveryKeyInfo>>> GetKeysAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct);

    /// <summary>
    /// The stored blob for one escrowed protector, or null. Never logged.
    /// </summary>
    Task<string?> GetEncryptedPasswordAsync(Guid agentId, string protectorId, CancellationToken ct);

    /// <summary>
    /// Retire the old protector's row on a protector-set change — but ONLY when
    /// the new protector's row for that volume already exists. Returns true when
    /// the old row was removed.
    /// </summary>
    Task<bool> RetireKeyAsync(Guid agentId, string oldProtectorId, string newProtectorId, CancellationToken ct);

    /// <summary>
    /// Removes ONE escrowed key row of an agent; returns true when a row was removed.
    /// </summary>
    Task<bool> DeleteKeyAsync(Guid agentId, string protectorId, CancellationToken ct);

    /// <summary>
    /// Drops per-volume rows, last verified before <paramref name="at"/>, whose
    /// protector the agent's collection no longer reports. Returns the count removed.
    /// </summary>
    Task<int> ReconcileVolumesAsync(
        Guid agentId, IReadOnlyCollection<BitlockerEncryptedKey> current, DateTime at, CancellationToken ct);

    /// <summary>Deletes all of an agent's rows for the given volume mount points whose <c>LastVerifiedAt</c> predates <paramref name="before"/>; returns the row count.</summary>
    Task<int> DeleteVolumeKeysAsync(Guid agentId, IReadOnlyCollection<string> mountPoints, DateTime before, CancellationToken ct);
}

/// <summary>
/// The agent's collection attempt failed as a whole rather than reporting a
/// per-volume error.
/// </summary>
public sealed record BitlockerCollectionError(string Error, DateTime At);
