/*
 * Keeps each agent's latest restart state in one row and a short per-device history in an event
 * table, all through IModuleDb. SaveAsync compares an incoming report with the stored row and
 * upserts the row. It adds history rows only when the state or reasons change or a new
 * missed-window time arrives, then trims the log, all in one transaction. SaveAckAsync and
 * SetUnlockSentAsync can create the row first with state Unknown, but on conflict they update only
 * their own columns, so the writers do not overwrite each other's fields. Timestamps go in as
 * round-trip text through Text and come back through Parse.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// The server's copy of every agent's last known restart state.
/// </summary>
/// <remarks>
/// A device that has not reported a state yet has no row.
///
/// Table: Mod_restart_AgentState (AgentId PK) and Mod_restart_Events
/// (Id, AgentId, OccurredAt, Event, Detail), the event log
/// capped at <see cref="MaxEvents"/> rows per device.
/// </remarks>
public sealed class RestartAgentStateStore : IRestartAgentStateStore
{
    /// <summary>How many event rows one device keeps (its most recent ones).</summary>
    public const int MaxEvents = 50;

    /// <summary>The synthetic history event for a window that closed without the agent registering a restart.</summary>
    public const string MissedEvent = "ScheduledMissed";
    /// <summary>
    /// Character cap that Clean applies, so stored detail text, HeldBy and the handler's hostnames
    /// are at most 200 characters.
    /// </summary>
    const int MaxDetail = 200;

    private IModuleDb _db;

    public RestartAgentStateStore(IModuleDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Shared column list for the three read methods, which append their own WHERE clause; results
    /// are read into Row, whose properties carry the same names.
    /// </summary>
    const string Select = """
        SELECT AgentId, State, Pending, PendingSince, Reasons, RestartAt, SnoozesUsed, PolicyId, AppliedRevision, LeaseUntil,
               ReportedAt, Detail, LastBootTime, PrebootProtector, Held, HeldBy, UnlockSentAt, NextScheduledRestart, MissedScheduledAt
        FROM Mod_restart_AgentState
        """;

    /// <inheritdoc/>
    public async Task<RestartAgentStateRecord?> GetAsync(Guid agentId, CancellationToken ct)
    {
        // Agent ids are stored as Guid.ToString() text, so every lookup formats the id the same
        // way.
        var row = (await _db.QueryAsync<Row>(Select
            + " WHERE AgentId = @A",
            new { A = agentId.ToString() }, ct)).FirstOrDefault();
        // Null means the device has never written a row.
        return row?.ToRecord();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyDictionary<Guid, RestartAgentStateRecord>> GetManyAsync(
        IReadOnlyCollection<Guid> agentIds, CancellationToken ct)
    {
        // An empty id collection returns an empty dictionary without running a query.
        if (agentIds.Count == 0)
        {
            return new Dictionary<Guid, RestartAgentStateRecord>();
        }
        // Ids are deduplicated before binding; ids with no row are simply absent from the result,
        // and AgentId being the key keeps ToDictionary from meeting duplicates.
        var rows = await _db.QueryAsync<Row>(Select + " WHERE AgentId IN @Ids",
            new { Ids = agentIds.Select(i => i.ToString()).Distinct().ToArray() }, ct);
        return rows.Select(r => r.ToRecord()).ToDictionary(r => r.AgentId);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<RestartAgentStateRecord>> GetAllAsync(CancellationToken ct)
        => (await _db.QueryAsync<Row>(Select, null, ct)).Select(r => r.ToRecord()).ToList();

    /// <inheritdoc/>
    public async Task<int> CountRestartedSinceAsync(DateTimeOffset since, CancellationToken ct)
    {
        // OccurredAt parses to the same instant at any offset, so the
        // comparison is in instants, never strings.
        var events = await _db.QueryAsync<EventRow>("""
            SELECT 0 AS Id, AgentId AS Detail, OccurredAt, Event FROM Mod_restart_Events WHERE Event = @E
            """, new { E = nameof(RestartState.Restarted) }, ct);
        // The query aliases AgentId into Detail, so Distinct counts devices, not events: one
        // device restarting twice plus another once gives 2. An OccurredAt that fails to parse
        // yields null, which never compares >= since, so that row is not counted.
        return events.Where(e => Parse(e.OccurredAt) >= since).Select(e => e.Detail).Distinct().Count();
    }

    /// <inheritdoc/>
    public async Task<bool> SaveAsync(Guid agentId, RestartStateReport report, CancellationToken ct)
    {
        // The stored row is the baseline for deciding whether this report is a change and whether
        // its miss is new.
        var previous = await GetAsync(agentId, ct);
        // Duplicates are dropped but the reported order is kept, and SequenceEqual is
        // order-sensitive: stored "A,B" against a report of B,A counts as a change and writes an
        // event.
        var reasons = report.Reasons.Distinct().Select(r => r.ToString()).ToList();
        // Free text goes through Clean before storage: control characters become spaces, and empty
        // text becomes null.
        var detail = Clean(report.Detail);
        // The missed timestamp is a dedupe key: the same miss is re-reported
        // every window it persists and must be written once, not every ping.
        DateTimeOffset? newMiss = report.MissedScheduledAt is { } m && previous?.MissedScheduledAt != m ? m : null;

        // The agent's row and the history entries that go with it are
        // written in one transaction.
        var stateChanged = previous is null || previous.State != report.State
            || !previous.Reasons.SequenceEqual(reasons);
        // A repeated state with a new miss is still a change, but it writes only the miss event. A
        // report identical to the stored row writes the upsert and no events, and SaveAsync
        // returns false.
        var changed = stateChanged || newMiss is not null;
        // Pending is derived from whether any reasons remain, negative snooze counts are stored as
        // 0, and PrebootProtector.None is stored as null, which ToRecord reads back as None.
        // Policy, hold and unlock columns are left out of the update.
        var commands = new List<ModuleDbCommand>
        {
            new("""
                INSERT INTO Mod_restart_AgentState (AgentId, State, Pending, PendingSince, Reasons, RestartAt, SnoozesUsed, ReportedAt,
                                                    Detail, LastBootTime, PrebootProtector, NextScheduledRestart, MissedScheduledAt)
                VALUES (@A, @State, @Pending, @PendingSince, @Reasons, @RestartAt, @Snoozes, @ReportedAt, @Detail, @Boot, @Protector,
                        @Next, @Missed)
                ON CONFLICT (AgentId) DO UPDATE SET State = excluded.State, Pending = excluded.Pending,
                    PendingSince = excluded.PendingSince, Reasons = excluded.Reasons, RestartAt = excluded.RestartAt,
                    SnoozesUsed = excluded.SnoozesUsed, ReportedAt = excluded.ReportedAt, Detail = excluded.Detail,
                    LastBootTime = excluded.LastBootTime, PrebootProtector = excluded.PrebootProtector,
                    NextScheduledRestart = excluded.NextScheduledRestart, MissedScheduledAt = excluded.MissedScheduledAt
                """, new
            {
                A = agentId.ToString(), State = report.State.ToString(), Pending = reasons.Count > 0 ? 1 : 0,
                PendingSince = Text(report.PendingSince), Reasons = string.Join(',', reasons), RestartAt = Text(report.RestartAt),
                Snoozes = Math.Max(0, report.SnoozesUsed), ReportedAt = Text(report.ReportedAt), Detail = detail,
                Boot = Text(report.LastBootTime), Protector = report.PrebootProtector == PrebootProtector.None ? null : report.PrebootProtector.ToString(),
                Next = Text(report.NextScheduledRestart), Missed = Text(report.MissedScheduledAt)
            }),
        };
        // The miss event uses the report time as OccurredAt and carries the missed window's own
        // timestamp in Detail.
        if (newMiss is { } nm)
        {
            commands.Add(new ModuleDbCommand("""
                INSERT INTO Mod_restart_Events (AgentId, OccurredAt, Event, Detail) VALUES (@A, @At, @Event, @Detail)
                """, new { A = agentId.ToString(), At = Text(report.ReportedAt), Event = MissedEvent, Detail = Text(nm) }));
        }
        // The state event's Detail is the comma-joined reason list that was just stored.
        if (stateChanged)
        {
            commands.Add(new ModuleDbCommand("""
                INSERT INTO Mod_restart_Events (AgentId, OccurredAt, Event, Detail) VALUES (@A, @At, @Event, @Detail)
                """, new { A = agentId.ToString(), At = Text(report.ReportedAt), Event = report.State.ToString(), Detail = string.Join(',', reasons) }));
        }
        // Cap the log after the insert, in the same transaction.
        if (changed)
        {
            // Keeps this agent's MaxEvents rows with the highest Id, treating a higher Id as
            // newer. It runs only when an event was added.
            commands.Add(new ModuleDbCommand("""
                DELETE FROM Mod_restart_Events WHERE AgentId = @A AND Id NOT IN
                    (SELECT Id FROM Mod_restart_Events WHERE AgentId = @A ORDER BY Id DESC LIMIT @Max)
                """, new { A = agentId.ToString(), Max = MaxEvents }));
        }
        // The upsert, event inserts and trim commit or fail together.
        await _db.ExecuteInTransactionAsync(commands, ct);
        // The handler uses this flag to decide whether to log and audit.
        return changed;
    }

    /// <inheritdoc/>
    public Task SaveAckAsync(Guid agentId, RestartPolicyAck ack, DateTimeOffset at, CancellationToken ct)
    {
        // PolicyId/AppliedRevision/LeaseUntil/Held/HeldBy only: nothing else an
        // agent reported about itself is touched.
        return _db.ExecuteAsync("""
            INSERT INTO Mod_restart_AgentState (AgentId, State, ReportedAt, PolicyId, AppliedRevision, LeaseUntil, Held, HeldBy)
            VALUES (@A, @State, @At, @PolicyId, @Revision, @Lease, @Held, @HeldBy)
            ON CONFLICT (AgentId) DO UPDATE SET PolicyId = excluded.PolicyId, AppliedRevision = excluded.AppliedRevision,
                LeaseUntil = excluded.LeaseUntil, Held = excluded.Held, HeldBy = excluded.HeldBy
            """,
            new
            {
                A = agentId.ToString(), State = nameof(RestartState.Unknown), At = Text(at), ack.PolicyId,
                ack.Revision, Lease = Text(ack.LeaseUntil), Held = ack.Held ? 1 : 0, HeldBy = Clean(ack.HeldBy)
            }, ct);
    }

    /// <inheritdoc/>
    public Task SetUnlockSentAsync(Guid agentId, DateTimeOffset? at, CancellationToken ct)
    {
        // Unlock writes no event, so on an existing row only UnlockSentAt is
        // touched.
        return _db.ExecuteAsync("""
            INSERT INTO Mod_restart_AgentState (AgentId, State, ReportedAt, UnlockSentAt) VALUES (@A, @State, @At, @Sent)
            ON CONFLICT (AgentId) DO UPDATE SET UnlockSentAt = excluded.UnlockSentAt
            """,
            new { A = agentId.ToString(), State = nameof(RestartState.Unknown), At = Text(at ?? DateTimeOffset.Now), Sent = Text(at) }, ct);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<RestartAgentEvent>> GetEventsAsync(Guid agentId, int take, CancellationToken ct)
    {
        // Take is clamped to 1..MaxEvents: 0 becomes 1 and 500 becomes 50.
        var rows = await _db.QueryAsync<EventRow>("""
            SELECT Id, OccurredAt, Event, Detail FROM Mod_restart_Events WHERE AgentId = @A ORDER BY Id DESC LIMIT @Take
            """, new { A = agentId.ToString(), Take = Math.Clamp(take, 1, MaxEvents) }, ct);
        // An unparseable OccurredAt becomes default(DateTimeOffset) instead of failing the whole
        // list.
        return rows.Select(e => new RestartAgentEvent(e.Id, Parse(e.OccurredAt) ?? default, e.Event, e.Detail)).ToList();
    }

    /// <summary>
    /// Turns control characters into spaces, trims, returns null for nothing left, and cuts to
    /// MaxDetail. For example, "  x\n " becomes "x".
    /// </summary>
    public static string? Clean(string? text)
    {
        var clean = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return clean.Length == 0 ? null : (clean.Length > MaxDetail ? clean[..MaxDetail] : clean);
    }

    /// <summary>
    /// The "o" format keeps the offset, so Parse recovers the same instant; null in gives null out.
    /// </summary>
    static string? Text(DateTimeOffset? at) => at?.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparseable text gives null rather than throwing.
    /// </summary>
    static DateTimeOffset? Parse(string? text)
        => DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var at) ? at : null;

    /// <summary>
    /// Flat shape of one state row. Booleans are stored as integers, and Held stays nullable so
    /// "never acknowledged" differs from "not held".
    /// </summary>
    private sealed class Row
    {
        public string AgentId { get; set; } = "";
        public string State { get; set; } = "";
        public long Pending { get; set; }
        public string? PendingSince { get; set; }
        public string? Reasons { get; set; }
        public string? RestartAt { get; set; }
        public long SnoozesUsed { get; set; }
        public long? PolicyId { get; set; }
        public long? AppliedRevision { get; set; }
        public string? LeaseUntil { get; set; }
        public string ReportedAt { get; set; } = "";
        public string? Detail { get; set; }
        public string? LastBootTime { get; set; }
        public string? PrebootProtector { get; set; }
        public long? Held { get; set; }
        public string? HeldBy { get; set; }
        public string? UnlockSentAt { get; set; }
        public string? NextScheduledRestart { get; set; }
        public string? MissedScheduledAt { get; set; }

        /// <summary>
        /// Unknown state text maps to Unknown, an unknown or null protector maps to None, and
        /// Reasons is split with blanks dropped. A malformed AgentId makes Guid.Parse throw.
        /// </summary>
        public RestartAgentStateRecord ToRecord() => new(
            Guid.Parse(AgentId), Enum.TryParse<RestartState>(State, out var s) ? s : RestartState.Unknown,
            Pending != 0, Parse(PendingSince), (Reasons ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Parse(RestartAt), (int)SnoozesUsed, PolicyId, (int?)AppliedRevision, Parse(LeaseUntil),
            Parse(ReportedAt) ?? default, Detail, Parse(LastBootTime),
            Enum.TryParse<PrebootProtector>(PrebootProtector, out var p) ? p : Obmelor.Shared.Restart.PrebootProtector.None,
            Held is null ? null : Held != 0, HeldBy, Parse(UnlockSentAt), Parse(NextScheduledRestart),
            Parse(MissedScheduledAt));
    }

    /// <summary>
    /// Shared by both event queries. In CountRestartedSinceAsync, Id is always 0 and Detail holds
    /// the agent id.
    /// </summary>
    private sealed class EventRow
    {
        public long Id { get; set; }
        public string OccurredAt { get; set; } = "";
        public string Event { get; set; } = "";
        public string? Detail { get; set; }
    }
}
