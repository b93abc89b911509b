/*
 * Persists each agent's FileVault escrow state in one row keyed by the agent id's string form,
 * using upserts through IModuleDb. Saving a key clears any recorded error, while saving an error
 * changes only the error columns, so a failed rotation leaves the previously escrowed key
 * readable. GetAsync reports only whether a key exists; GetEncryptedKeyAsync is the one read that
 * returns the ciphertext. Timestamps round-trip as invariant text through Stamp and Parse, which
 * must share DateFormat.
 */
using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Reads and writes <c>Mod_filevault_RecoveryKeys</c> through
/// <see cref="IModuleDb"/> - the host's database, whichever one it is.
/// </summary>
public sealed class FileVaultKeyStore(IModuleDb db) : IFileVaultKeyStore
{
    /// <summary>The invariant text format the timestamps are stored in.</summary>
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    /// <summary>
    /// Timestamps are stored as invariant text, so a reader does not depend on the
    /// provider's date functions.
    /// </summary>
    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// On conflict the key and EscrowedAt are replaced and both error columns are reset to NULL, so
    /// a successful escrow after a failed rotation shows no stale error.
    /// </summary>
    public Task SaveKeyAsync(Guid agentId, string encryptedKey, DateTime at, CancellationToken ct)
        => db.ExecuteAsync(
            """
            INSERT INTO Mod_filevault_RecoveryKeys (AgentId, EncryptedRecoveryKey, EscrowedAt, LastError, LastErrorAt)
            VALUES (@AgentId, @Key, @At, NULL, NULL)
            ON CONFLICT (AgentId) DO UPDATE SET EncryptedRecoveryKey = excluded.EncryptedRecoveryKey, EscrowedAt = excluded.EscrowedAt,
                LastError = NULL, LastErrorAt = NULL
            """,
            new { AgentId = agentId.ToString(), Key = encryptedKey, At = Stamp(at) }, ct);

    /// <summary>
    /// Only the two error columns are touched on conflict, so an already escrowed key and its
    /// EscrowedAt survive a failed rotation.
    /// </summary>
    public Task SaveErrorAsync(Guid agentId, string error, DateTime at, CancellationToken ct)
        => db.ExecuteAsync(
            """
            INSERT INTO Mod_filevault_RecoveryKeys (AgentId, LastError, LastErrorAt) VALUES (@AgentId, @Error, @At)
            ON CONFLICT (AgentId) DO UPDATE SET LastError = excluded.LastError, LastErrorAt = excluded.LastErrorAt
            """,
            new { AgentId = agentId.ToString(), Error = error, At = Stamp(at) }, ct);

    public async Task<FileVaultEscrowInfo?> GetAsync(Guid agentId, CancellationToken ct)
    {
        // The CASE turns the key into a 0/1 flag so this query never reads the ciphertext;
        // FirstOrDefault gives null when the agent has no row.
        Row? row = (await db.QueryAsync<Row>(
            """
            SELECT AgentId, CASE WHEN EncryptedRecoveryKey IS NULL THEN 0 ELSE 1 END AS HasKey, EscrowedAt, LastError, LastErrorAt
            FROM Mod_filevault_RecoveryKeys WHERE AgentId = @AgentId
            """,
            new { AgentId = agentId.ToString() }, ct)).FirstOrDefault();

        // HasKey 1 maps to true and 0 to false; NULL timestamp columns come back as null rather
        // than a default date.
        return row is null ? null
            : new FileVaultEscrowInfo(agentId, row.HasKey != 0, Parse(row.EscrowedAt), row.LastError, Parse(row.LastErrorAt));
    }

    /// <summary>
    /// Returns the stored ciphertext, or the default null when no row matches.
    /// </summary>
    public async Task<string?> GetEncryptedKeyAsync(Guid agentId, CancellationToken ct)
        => (await db.QueryAsync<string>(
            "SELECT EncryptedRecoveryKey FROM Mod_filevault_RecoveryKeys WHERE AgentId = @AgentId",
            new { AgentId = agentId.ToString() }, ct)).FirstOrDefault();

    /// <summary>
    /// ParseExact throws on text not in DateFormat, so every stored timestamp must be written
    /// through Stamp.
    /// </summary>
    private static DateTime? Parse(string? s)
        => s is null ? null : DateTime.ParseExact(s, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>The row shape of the escrow query, mapped by property name.</summary>
    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        /// <summary>
        /// A long receives the integer result of the CASE expression in the escrow query.
        /// </summary>
        public long HasKey { get; set; }
        public string? EscrowedAt { get; set; }
        public string? LastError { get; set; }
        public string? LastErrorAt { get; set; }
    }
}
