using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Power;

/// <summary>One agent's last known power sync: what it should have, what it last applied and how that went.</summary>
public sealed record PowerSyncState(
    Guid AgentId,
    string? DesiredHash,
    DateTime? LastAppliedAt,
    DateTime? LastResultAt,
    PowerSyncStatus Status,
    string? Detail,
    string? CorrelationId);

/// <summary>
/// The desired power state of a machine as a single comparable value.
/// </summary>
/// <remarks>
/// The hash is computed over the same <see cref="PowerApplyRequest"/> the apply carries, serialized with the same
/// <see cref="PowerWire.Json"/> options: a second serialization, hand-built, is precisely how this kind of feature
/// ships subtly unable to converge.
/// </remarks>
public static class PowerDesired
{
    /// <summary>
    /// The hash of the policy AS IT WOULD BE SENT. Pure, so the apply path, the idempotency test and any drift
    /// surface all state it the same single way.
    /// </summary>
    /// <remarks>
    /// <b>The serialization is canonical.</b> SHA256 over the JSON the agent will receive, with the settings
    /// ordered by key and their display labels dropped before it is hashed, so neither the order the settings
    /// came in nor their wording ever reads as drift.
    /// </remarks>
    public static string Hash(PowerApplyRequest request)
    {
        // Null settings hash the same as an empty list, so a request that carries no list and one
        // that carries an empty list compare as equal.
        PowerApplyRequest canonical = new(
            (request.Settings ?? Array.Empty<PowerSettingDesired>())
                .OrderBy(s => s.Key, StringComparer.Ordinal)
                .Select(s => s with { AcLabel = null, DcLabel = null })
                .ToList(),
            request.Scheme,
            // The hash is of the POLICY, so it carries nothing of the delivery - the envelope the transport
            // puts around this value says which apply it is, and the desired hash does not.
            null,
            null);

        // The same PowerWire.Json options the apply itself uses are used here; with any other
        // options, the same policy would produce a different hash and always read as drift.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(canonical, PowerWire.Json));

        // The hex digest is lowercased, so a stored hash compares equal by ordinal comparison to a
        // newly computed one.
        byte[] digest = SHA256.HashData(bytes);

        // The result is always 64 lowercase hexadecimal characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}

/// <summary>
/// One in-flight power operation per agent, across every point in the process that could start one.
/// </summary>
/// <remarks>
/// Singleton because it must see every caller at once: a scoped instance would lock nothing.
/// </remarks>
public sealed class PowerAgentLocks
{
    /// <summary>
    /// There is one semaphore per agent, created on first use and never removed, so the dictionary
    /// grows with the number of distinct agents seen.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    /// <summary>Waits for the machine's slot. Dispose releases it (no matter how the caller leaves).</summary>
    /// <remarks>
    /// The wait is bounded by the caller's token: once it fires, the acquire throws.
    /// </remarks>
    public async Task<IDisposable> AcquireAsync(Guid agentId, CancellationToken ct)
    {
        // GetOrAdd can run the factory more than once when calls race, but only one semaphore is
        // stored, so every caller waits on the same gate.
        SemaphoreSlim gate = _locks.GetOrAdd(agentId, _ => new SemaphoreSlim(1, 1));

        // If the token fires while waiting, this throws before the slot is taken, and there is
        // nothing to release.
        await gate.WaitAsync(ct);

        // The caller owns the returned object, and the slot stays held until the caller disposes
        // it.
        return new Releaser(gate);
    }

    /// <summary>
    /// Each acquisition gets its own releaser, so disposing one does not affect the guard on any
    /// other.
    /// </summary>
    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        /// <summary>
        /// This is 0 until the first Dispose, and is swapped atomically so that concurrent disposes
        /// still release only once.
        /// </summary>
        private int _released;

        // Exactly once, whatever the caller does - releasing twice would let two operations into the
        // machine's slot at the same time.
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}

/// <summary>
/// Reads and writes <c>Mod_power_SyncState</c>.
/// </summary>
/// <remarks>
/// Timestamps are stored as <c>yyyy/MM/dd HH:mm:ss</c> text in the invariant culture and parsed back with the
/// same format.
/// </remarks>
public sealed class PowerSyncStateStore : IPowerSyncStateStore
{
    /// <summary>
    /// Both writing and parsing use this format; changing it would make rows that are already
    /// stored unreadable by ParseExact.
    /// </summary>
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    /// <summary>
    /// Every column is read as text because ids, timestamps and status are all stored as strings
    /// and converted in ToState.
    /// </summary>
    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        public string? DesiredHash { get; set; }
        public string? LastAppliedAt { get; set; }
        public string? LastResultAt { get; set; }
        public string Status { get; set; } = "";
        public string? Detail { get; set; }
        public string? CorrelationId { get; set; }
    }

    /// <summary>
    /// Both readers append their own WHERE clause to this query, and the column order matches the
    /// property names of Row.
    /// </summary>
    private const string Select = """
        SELECT AgentId, DesiredHash, LastAppliedAt, LastResultAt, Status, Detail, CorrelationId FROM Mod_power_SyncState
        """;

    private readonly IModuleDb _db;

    public PowerSyncStateStore(IModuleDb db) => _db = db;

    public async Task<PowerSyncState?> GetAsync(Guid agentId, CancellationToken ct)
    {
        // AgentId is stored as text, so the Guid is bound as its string form to match how
        // UpsertAsync writes it.
        IEnumerable<Row> rows = await _db.QueryAsync<Row>(Select + " WHERE AgentId = @AgentId",
            new { AgentId = agentId.ToString() }, ct);

        // AgentId is the conflict key of the upsert, so there is at most one row per agent, and no
        // row gives null.
        return rows.Select(ToState).FirstOrDefault();
    }

    /// <summary>
    /// Sync state for a whole page of agents in one read, rather than a per-row <see cref="GetAsync"/>.
    /// The empty page is a no-op rather than an <c>IN ()</c> that is a SQL error; <c>Distinct</c> keeps the
    /// bound list free of repeats.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, PowerSyncState>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // The Count check returns before any query is sent.
        if (agentIds.Count == 0)
        {
            return new Dictionary<Guid, PowerSyncState>();
        }

        // The id array is bound as the IN list, which the data layer expands into one parameter
        // per id.
        IEnumerable<Row> rows = await _db.QueryAsync<Row>(Select + " WHERE AgentId IN @AgentIds",
            new { AgentIds = agentIds.Select(id => id.ToString()).Distinct().ToArray() }, ct);

        // ToDictionary throws on a duplicate AgentId; the upsert's conflict key keeps rows unique
        // per agent.
        return rows.Select(ToState).ToDictionary(static s => s.AgentId);
    }

    /// <summary>
    /// A single statement either inserts or replaces the agent's row, so every column is
    /// overwritten, and a null here clears whatever value was stored before.
    /// </summary>
    public Task UpsertAsync(PowerSyncState state, CancellationToken ct) => _db.ExecuteAsync("""
        INSERT INTO Mod_power_SyncState (AgentId, DesiredHash, LastAppliedAt, LastResultAt, Status, Detail, CorrelationId)
        VALUES (@AgentId, @DesiredHash, @LastAppliedAt, @LastResultAt, @Status, @Detail, @CorrelationId)
        ON CONFLICT (AgentId) DO UPDATE SET DesiredHash = excluded.DesiredHash, LastAppliedAt = excluded.LastAppliedAt,
            LastResultAt = excluded.LastResultAt, Status = excluded.Status, Detail = excluded.Detail,
            CorrelationId = excluded.CorrelationId
        """, new
        {
            AgentId = state.AgentId.ToString(),
            state.DesiredHash,
            LastAppliedAt = Stamp(state.LastAppliedAt),
            LastResultAt = Stamp(state.LastResultAt),
            Status = state.Status.ToString(),
            state.Detail,
            state.CorrelationId
        }, ct);

    /// <summary>
    /// The DateTime kind is not recorded in the text, so a value read back comes out as
    /// Unspecified.
    /// </summary>
    private static string? Stamp(DateTime? at) => at?.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// A stored value that does not match DateFormat makes ParseExact throw instead of returning
    /// null.
    /// </summary>
    private static DateTime? Parse(string? stamp) =>
        stamp is null ? null : DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// A status text that is not a PowerSyncStatus name makes Enum.Parse throw, and so do a
    /// malformed Guid or timestamp, which causes the whole read to fail.
    /// </summary>
    private static PowerSyncState ToState(Row r) => new(
        Guid.Parse(r.AgentId),
        r.DesiredHash,
        Parse(r.LastAppliedAt),
        Parse(r.LastResultAt),
        Enum.Parse<PowerSyncStatus>(r.Status),
        r.Detail,
        r.CorrelationId);
}
