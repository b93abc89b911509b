using System.Collections.Frozen;
using System.Text.RegularExpressions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>Answers for the FileVault module's escrowed keys, read from that module's table over the host's connection. The
/// stored key stays encrypted at rest; the decrypted value exists only within a <see cref="ReadAsync"/> call. A read failure
/// answers as "no key" with a warning.</summary>
public sealed class RestartFileVaultKeys : IRestartUnlockKeys
{
    /// <summary>The module id of the module whose key store this reads — checked against the host-side kill switch.</summary>
    public const string FileVaultModuleId = "filevault";

    /// <summary>
    /// Six groups of four upper-case letters or digits joined by hyphens; anything else, lower case
    /// included, is refused.
    /// </summary>
    private static readonly Regex KeyShape = new("^[A-Z0-9]{4}(?:-[A-Z0-9]{4}){5}$", RegexOptions.Compiled);

    private readonly IModuleDb db;
    private readonly IModuleHost host;
    private readonly ILogger<RestartFileVaultKeys> logger;

    public RestartFileVaultKeys(IModuleDb db, IModuleHost host, ILogger<RestartFileVaultKeys> logger)
    {
        this.db = db;
        this.host = host;
        this.logger = logger;
    }

    public async Task<string?> GetEscrowedAtAsync(Guid agentId, CancellationToken ct)
        => (await RowAsync(agentId, ct)) is { } row ? row.EscrowedAt : null;

    /// <summary>Decrypts the device's key at the moment of the check. A stored value the host won't decrypt, or that doesn't
    /// have the shape of a recovery key, reads as a failure — never as "no key is there".</summary>
    public async Task<(string? Key, string? EscrowedAt, string? Problem)> ReadAsync(Guid agentId, CancellationToken ct)
    {
        var row = await RowAsync(agentId, ct);
        // A blocked module, a missing row, a row with no stored key and an unreadable store all
        // arrive here as null and read as NoEscrowedKey.
        if (row is null)
            return (null, null, "NoEscrowedKey");
        // A decryption that yields no value and one that yields the wrong shape both report
        // DecryptFailed, so a bad decryption never hands back a key.
        var key = await host.UnprotectSecretAsync(row.EncryptedRecoveryKey, ct);
        return key is not null && KeyShape.IsMatch(key)
            ? (key, row.EscrowedAt, null)
            : (null, row.EscrowedAt, "DecryptFailed");
    }

    private async Task<KeyRow?> RowAsync(Guid agentId, CancellationToken ct)
    {
        // The host's kill switch — a disabled FileVault module keeps its rows, but its keys aren't offered as anything.
        if (host.IsModuleBlocked(FileVaultModuleId))
            return null;
        try
        {
            var rows = await db.QueryAsync<KeyRow>(
                "SELECT EncryptedRecoveryKey, EscrowedAt FROM Mod_filevault_RecoveryKeys WHERE AgentId = @A",
                new { A = agentId.ToString() }, ct);
            // A row whose encrypted key is null counts as no row, so callers never decrypt a null.
            return rows.FirstOrDefault() is { EncryptedRecoveryKey: not null } row ? row : null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // An unreadable store is "no key" to offer.
            logger.LogWarning("Restart: the FileVault key store could not be read ({Error})", e.GetType().Name);
            return null;
        }
    }

    private sealed class KeyRow
    {
        public string? EncryptedRecoveryKey { get; set; }
        public string? EscrowedAt { get; set; }
    }
}
