using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The escrow table, held on the server side. Every "is this agent secure?"
/// question reads what <i>this</i> table holds, what we were actually handed.
///
/// <para>Table-state lifetime: <b>deliberately no auto-purge and no retention
/// knob.</b> A wrongly-retained key row is a cleanup chore; a lost key means
/// data gone. Rows are removed only when a protector is replaced, a volume no
/// longer reports it, a volume's rows went stale, or a key is removed by hand.</para>
///
/// <para>The encrypted blob is never returned by the list queries; only
/// <see cref="GetEncryptedPasswordAsync"/> reads it.</para>
/// </summary>
public sealed class BitlockerRecoveryKeyStore : IBitlockerRecoveryKeyStore
{
    // Changing this silently breaks every lexicographic comparison below.
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    // Conflicts on (AgentId, ProtectorId): a re-sent protector refreshes its row.
    private const string Upsert = """
        INSERT INTO Mod_bitlocker_RecoveryKeys (AgentId, MountPoint, ProtectorId, EncryptedRecoveryPassword, EscrowedAt, LastVerifiedAt)
        VALUES (@AgentId, @MountPoint, @ProtectorId, @EncryptedRecoveryPassword, @At, @At)
        ON CONFLICT (AgentId, ProtectorId) DO UPDATE SET
            EncryptedRecoveryPassword = excluded.EncryptedRecoveryPassword,
            MountPoint = excluded.MountPoint,
            LastVerifiedAt = excluded.LastVerifiedAt
        """;

    private readonly IModuleDb _db;

    public BitlockerRecoveryKeyStore(IModuleDb db)
    {
        _db = db;
    }

    // An escrow is a transaction: the agent submits the whole list or none of it.
    // A half-applied escrow (one INSERT errors) must not commit.
    public async Task<IReadOnlyList<string>> SaveEscrowAsync(
        Guid agentId, IReadOnlyList<BitlockerEncryptedKey> keys, DateTime at, CancellationToken ct)
    {
        // Deduplicated by ProtectorId with ordinal comparison, so ids differing only in case stay
        // separate entries. The first occurrence of a repeated id wins, and its blob and mount
        // point are the ones stored.
        var distinct = keys.DistinctBy(k => k.ProtectorId, System.StringComparer.Ordinal).ToList();
        if (distinct.Count == 0)
        {
            return [];
        }

        var agent = agentId.ToString();
        // The at-stamp is written as text in the fixed format, so string order equals time order.
        // For example, "2024/03/09 08:00:00" < "2024/03/10 07:00:00" compares correctly as text.
        var stamp = at.ToString(DateFormat, CultureInfo.InvariantCulture);
        // One command per distinct key, all run in a single transaction, so one failing upsert
        // leaves no partial escrow behind.
        await _db.ExecuteInTransactionAsync(
            distinct.Select(k => new ModuleDbCommand(Upsert, new
            {
                AgentId = agent,
                k.MountPoint,
                k.ProtectorId,
                k.EncryptedRecoveryPassword,
                At = stamp
            })).ToList(),
            ct);

        // Returns the deduplicated ids in their input order, not whatever the database ended up
        // holding.
        return distinct.Select(k => k.ProtectorId).ToList();
    }

    public async Task<IReadOnlyList<BitlockerRecoveryKeyInfo>> GetKeysAsync(Guid agentId, CancellationToken ct)
    {
        var rows = await _db.QueryAsync<KeyRow>(
            """
            SELECT AgentId, MountPoint, ProtectorId, EscrowedAt, LastVerifiedAt
            FROM Mod_bitlocker_RecoveryKeys
            WHERE AgentId = @AgentId
            ORDER BY MountPoint, ProtectorId
            """,
            new { AgentId = agentId.ToString() },
            ct);

        return rows.Select(ToInfo).ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<BitlockerRecoveryKeyInfo>>> GetKeysAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // An empty IN list would produce invalid or empty SQL, so the query is skipped and an
        // empty map is returned.
        if (agentIds.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyList<BitlockerRecoveryKeyInfo>>();
        }

        var rows = await _db.QueryAsync<KeyRow>(
            """
            SELECT AgentId, MountPoint, ProtectorId, EscrowedAt, LastVerifiedAt
            FROM Mod_bitlocker_RecoveryKeys
            WHERE AgentId IN @AgentIds
            ORDER BY AgentId, MountPoint, ProtectorId
            """,
            new { AgentIds = agentIds.Select(id => id.ToString()).Distinct().ToArray() },
            ct);

        // Agents with no rows get no entry in the dictionary, so callers must treat a missing key
        // as "no keys". Parsing AgentId back to a Guid also folds case differences between stored
        // and requested ids.
        return rows.Select(ToInfo)
                   .GroupBy(k => k.AgentId)
                   .ToDictionary(g => g.Key, g => (IReadOnlyList<BitlockerRecoveryKeyInfo>)g.ToList());
    }

    /// <summary>
    /// ParseExact throws on any stored value not in DateFormat, so one malformed row fails the
    /// whole list call. The parsed DateTime carries no Kind, since the format holds no offset.
    /// </summary>
    private static BitlockerRecoveryKeyInfo ToInfo(KeyRow r) => new(
        Guid.Parse(r.AgentId),
        r.MountPoint,
        r.ProtectorId,
        DateTime.ParseExact(r.EscrowedAt, DateFormat, CultureInfo.InvariantCulture),
        DateTime.ParseExact(r.LastVerifiedAt, DateFormat, CultureInfo.InvariantCulture));

    public async Task<string?> GetEncryptedPasswordAsync(Guid agentId, string protectorId, CancellationToken ct)
    {
        var rows = await _db.QueryAsync<string>(
            "SELECT EncryptedRecoveryPassword FROM Mod_bitlocker_RecoveryKeys WHERE AgentId = @AgentId AND ProtectorId = @ProtectorId",
            new { AgentId = agentId.ToString(), ProtectorId = protectorId },
            ct);
        // The (AgentId, ProtectorId) pair is the upsert conflict key, so at most one row can match
        // here. Null means nothing is escrowed for that pair.
        return rows.FirstOrDefault();
    }

    // Retire the OLD protector's row when the protector set changes. Delete OLD
    // only when a row for the NEW protector already exists for the same volume,
    // so a volume is never left without an escrowed key. When OLD and NEW are
    // the same id this is a no-op.
    public async Task<bool> RetireKeyAsync(Guid agentId, string oldProtectorId, string newProtectorId, CancellationToken ct)
    {
        // Ordinal equality: ids that differ only in case are treated as different protectors and
        // go on to the DELETE.
        if (oldProtectorId == newProtectorId)
        {
            return false;
        }

        // The EXISTS subquery matches the new row by agent and by case-insensitive mount point. If
        // the new protector sits on another volume, or has not been escrowed yet, the old row
        // stays.
        const string sql = """
            DELETE FROM Mod_bitlocker_RecoveryKeys
            WHERE AgentId = @AgentId AND ProtectorId = @Old
              AND EXISTS (SELECT 1 FROM Mod_bitlocker_RecoveryKeys n
                          WHERE n.AgentId = @AgentId AND n.ProtectorId = @New
                            AND LOWER(n.MountPoint) = LOWER(Mod_bitlocker_RecoveryKeys.MountPoint))
            """;
        return await _db.ExecuteAsync(
            sql, new { AgentId = agentId.ToString(), Old = oldProtectorId, New = newProtectorId }, ct) > 0;
    }

    // Manual removal of one key: never automatic. Removing the row removes
    // the reveal along with the key.
    public async Task<bool> DeleteKeyAsync(Guid agentId, string protectorId, CancellationToken ct)
    {
        const string sql = "DELETE FROM Mod_bitlocker_RecoveryKeys WHERE AgentId = @AgentId AND ProtectorId = @ProtectorId";
        return await _db.ExecuteAsync(
            sql, new { AgentId = agentId.ToString(), ProtectorId = protectorId }, ct) > 0;
    }

    // Reconcile each volume the agent just reported: drop any row for that volume
    // whose protector is no longer among the reported ones. Only rows last verified
    // BEFORE this collection are swept, so a brand-new escrow that raced ahead is
    // never removed. Volumes are matched case-insensitively.
    public async Task<int> ReconcileVolumesAsync(
        Guid agentId, IReadOnlyCollection<BitlockerEncryptedKey> current, DateTime at, CancellationToken ct)
    {
        var removed = 0;
        var agent = agentId.ToString();
        var stamp = at.ToString(DateFormat, CultureInfo.InvariantCulture);

        // Only volumes present in the report are visited. A volume the agent stopped reporting
        // altogether is never swept here, and an empty report removes nothing.
        foreach (var volume in current.GroupBy(k => k.MountPoint, System.StringComparer.OrdinalIgnoreCase))
        {
            // Matching uses LOWER on both sides, so "C:" and "c:" count as one volume. Rows
            // stamped at or after @At, such as an escrow saved in this same collection, survive
            // because the comparison is strict.
            var removedner = await _db.ExecuteAsync(
                """
                DELETE FROM Mod_bitlocker_RecoveryKeys
                WHERE AgentId = @AgentId AND LOWER(MountPoint) = LOWER(@MountPoint)
                  AND LastVerifiedAt < @At AND ProtectorId NOT IN @Keep
                """,
                new { AgentId = agent, MountPoint = volume.Key, At = stamp, Keep = volume.Select(k => k.ProtectorId).Distinct().ToArray() },
                ct);
            removed += removedner;
        }
        return removed;
    }

    // Delete all of an agent's keys for the given volumes whose LastVerifiedAt
    // predates `before`, one volume at a time; returns the row count.
    public async Task<int> DeleteVolumeKeysAsync(Guid agentId, IReadOnlyCollection<string> mountPoints, DateTime before, CancellationToken ct)
    {
        var removed = 0;
        var stamp = before.ToString(DateFormat, CultureInfo.InvariantCulture);
        // Mount points are deduplicated case-insensitively, so each volume costs one DELETE. The
        // deletes are separate statements, not one transaction: a failure partway leaves the
        // earlier volumes already removed.
        foreach (var mount in mountPoints.Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            removed += await _db.ExecuteAsync(
                """
                DELETE FROM Mod_bitlocker_RecoveryKeys
                WHERE AgentId = @AgentId AND LOWER(MountPoint) = LOWER(@MountPoint) AND LastVerifiedAt < @At
                """,
                new { AgentId = agentId.ToString(), MountPoint = mount, At = stamp },
                ct);
        }
        return removed;
    }

    /// <summary>
    /// All columns are mapped as text. The two timestamps are stored in DateFormat and parsed in
    /// ToInfo.
    /// </summary>
    private sealed class KeyRow
    {
        public string AgentId { get; set; } = "";
        public string MountPoint { get; set; } = "";
        public string ProtectorId { get; set; } = "";
        public string EscrowedAt { get; set; } = "";
        public string LastVerifiedAt { get; set; } = "";
    }
}
