/*
 * Persists restart policies, their schedule windows and their target assignments in the module's
 * Mod_restart_* tables, with every query and command going through the host-supplied connection.
 * Reads fetch policy rows first, then attach windows through a lookup keyed by policy id, and map
 * the raw integer and text columns to records. Writes trim the request, run the shared rules and a
 * case-insensitive name check, then insert or update. A new policy's id is read back by name,
 * which depends on that uniqueness. Assignments keep a priority order that creation appends to and
 * reordering rewrites.
 */
using System.Globalization;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>The <see cref="IRestartPolicyStore"/> over the module's own <c>Mod_restart_*</c> tables and the host-supplied
/// connection. Times are stored as the <c>yyyy/MM/dd HH:mm:ss</c> text; the day masks as integers and the countdown lists as
/// sorted text.</summary>
public sealed class RestartPolicyStore : IRestartPolicyStore
{
    // The policy rows, without their schedule windows.
    private const string SelectPolicy = """
        SELECT Id, Name, Description, Enabled, Revision, DeadlineHours, FinalNoticeMinutes, CountdownMinutes, MaxSnoozes, SnoozeMinutes,
               SkipOnBattery, ActiveUserBehaviour, NoUserRestartImmediately, ServerMode, RestartOnFileRenameOnly, JitterMinutes,
               RemoteSessionDeferMinutes, AllowUnattendedPrebootRestart, CreatedBy, CreatedAt, ModifiedBy, ModifiedAt, UnattendedEnabledBy,
               MaxUptimeDays, ScheduleCron
        FROM Mod_restart_Policies
        """;

    /// <summary>
    /// Shared by the ordered list read and by the read-back after creating a grant, each appending
    /// its own clause.
    /// </summary>
    private const string SelectAssignment =
        "SELECT Id, PolicyId, TargetKind, TargetKey, Priority FROM Mod_restart_Assignments";

    // Written and read with the invariant culture, so a culture with a localised DateTime pattern can't write a value that
    // then fails to read back.
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    /// <summary>
    /// The only instance state; every method goes straight to the database, so nothing is cached
    /// between calls.
    /// </summary>
    private readonly IModuleDb db;

    public RestartPolicyStore(IModuleDb db) => this.db = db;

    public async Task<IReadOnlyList<RestartPolicyRecord>> GetPoliciesAsync(CancellationToken ct)
    {
        // Null for the policy id makes the windows query load every policy's windows in one round
        // trip.
        var rows = await db.QueryAsync<PolicyRow>(SelectPolicy + " ORDER BY Name", null, ct);
        return await WithWindowsAsync(rows, null, ct);
    }

    public async Task<RestartPolicyRecord?> GetPolicyAsync(long id, CancellationToken ct)
    {
        // An unknown id gives no rows, so FirstOrDefault answers null.
        var rows = await db.QueryAsync<PolicyRow>(SelectPolicy + " WHERE Id = @Id", new { Id = id }, ct);
        return (await WithWindowsAsync(rows, id, ct)).FirstOrDefault();
    }

    /// <summary>Attaches each policy's schedule windows — all of them on a list read, or just <paramref name="onlyPolicyId"/>'s
    /// on a point read — and maps the rows.</summary>
    private async Task<IReadOnlyList<RestartPolicyRecord>> WithWindowsAsync(
        IReadOnlyList<PolicyRow> rows, long? onlyPolicyId, CancellationToken ct)
    {
        // With no policies there is nothing to attach, so the windows query is skipped; this is
        // also how a point read of a missing id ends empty.
        if (rows.Count == 0)
            return [];

        // Without an id filter the @Id parameter is still passed as null and unused. Ordering by
        // Id keeps windows in insertion order, which after an update's delete-and-reinsert is the
        // order of the request's list.
        var windows = await db.QueryAsync<WindowRow>(
            "SELECT PolicyId, DayMask, StartMinute, DurationMinutes FROM Mod_restart_Windows"
            + (onlyPolicyId is null ? "" : " WHERE PolicyId = @Id") + " ORDER BY Id",
            new { Id = onlyPolicyId }, ct);
        // The stored columns are 64-bit and are narrowed to int here.
        var lookup = windows.ToLookup(w => w.PolicyId, w => new RestartWindow
        {
            DayMask = (int)w.DayMask, StartMinute = (int)w.StartMinute, DurationMinutes = (int)w.DurationMinutes,
        });
        // A lookup miss yields an empty sequence rather than throwing, so a policy with no windows
        // gets an empty Windows list.
        return rows.Select(r => ToPolicy(r, lookup[r.Id].ToList())).ToList();
    }

    public async Task<RestartPolicyRecord> CreatePolicyAsync(
        RestartPolicyRequest request, string createdBy, DateTime at, CancellationToken ct)
    {
        // Trimming comes first so validation and the duplicate test see exactly what will be
        // stored, e.g. " Nightly " is checked as "Nightly".
        request = Trimmed(request);
        // No excluded id on create, so any existing policy with a matching name is a clash.
        await ThrowIfRefusedAsync(request, null, ct);

        // Revision starts at 1. UnattendedEnabledBy records the creator only when unattended
        // preboot restart is switched on at creation.
        await db.ExecuteAsync("""
            INSERT INTO Mod_restart_Policies (Name, Description, Enabled, Revision, DeadlineHours, FinalNoticeMinutes, CountdownMinutes,
                MaxSnoozes, SnoozeMinutes, SkipOnBattery, ActiveUserBehaviour, NoUserRestartImmediately, ServerMode, RestartOnFileRenameOnly,
                JitterMinutes, RemoteSessionDeferMinutes, AllowUnattendedPrebootRestart, CreatedBy, CreatedAt, UnattendedEnabledBy,
                MaxUptimeDays, ScheduleCron)
            VALUES (@Name, @Description, @Enabled, 1, @DeadlineHours, @FinalNoticeMinutes, @CountdownMinutes, @MaxSnoozes, @SnoozeMinutes,
                @SkipOnBattery, @ActiveUserBehaviour, @NoUserRestartImmediately, @ServerMode, @RestartOnFileRenameOnly, @JitterMinutes,
                @RemoteSessionDeferMinutes, @AllowUnattendedPrebootRestart, @By, @At,
                CASE WHEN @AllowUnattendedPrebootRestart = 1 THEN @By ELSE NULL END, @MaxUptimeDays, @ScheduleCron)
            """, Params(request, createdBy, at), ct);
        // Finding the row by name relies on the uniqueness just checked; Single throws if zero or
        // several rows match.
        var id = (await db.QueryAsync<long>("SELECT Id FROM Mod_restart_Policies WHERE Name = @Name",
            new { request.Name }, ct)).Single();

        // Windows need the new policy's id, so they are written only after the policy row exists;
        // an empty window list makes no transaction call.
        var insert = WindowCommands(id, request.Windows);
        if (insert is { Count: > 0 })
            await db.ExecuteInTransactionAsync(insert, ct);
        // Re-read so the caller gets the stored form, with its Revision, CreatedAt and windows;
        // the row was just inserted, hence the null-forgiving operator.
        return (await GetPolicyAsync(id, ct))!;
    }

    public async Task<RestartPolicyRecord?> UpdatePolicyAsync(
        long id, RestartPolicyRequest request, string modifiedBy, DateTime at, CancellationToken ct)
    {
        request = Trimmed(request);
        // Validation runs before the existence check, so an invalid request for a missing id
        // throws rather than answering null. Passing the id lets a policy keep its own name.
        await ThrowIfRefusedAsync(request, id, ct);
        if (await GetPolicyAsync(id, ct) is null)
            return null;

        // The UnattendedEnabledBy CASE clears the value when the flag is turned off, records the
        // modifier when it goes from off to on, and otherwise keeps the first enabler, so a later
        // edit by someone else with the flag still on leaves the original name.
        List<ModuleDbCommand> commands =
        [
            new("""
                UPDATE Mod_restart_Policies SET Name = @Name, Description = @Description, Enabled = @Enabled, Revision = Revision + 1,
                    DeadlineHours = @DeadlineHours, FinalNoticeMinutes = @FinalNoticeMinutes, CountdownMinutes = @CountdownMinutes,
                    MaxSnoozes = @MaxSnoozes, SnoozeMinutes = @SnoozeMinutes, SkipOnBattery = @SkipOnBattery,
                    ActiveUserBehaviour = @ActiveUserBehaviour, NoUserRestartImmediately = @NoUserRestartImmediately, ServerMode = @ServerMode,
                    RestartOnFileRenameOnly = @RestartOnFileRenameOnly, JitterMinutes = @JitterMinutes,
                    RemoteSessionDeferMinutes = @RemoteSessionDeferMinutes, AllowUnattendedPrebootRestart = @AllowUnattendedPrebootRestart,
                    ModifiedBy = @By, ModifiedAt = @At, MaxUptimeDays = @MaxUptimeDays, ScheduleCron = @ScheduleCron,
                    UnattendedEnabledBy = CASE WHEN @AllowUnattendedPrebootRestart = 0 THEN NULL
                                               WHEN AllowUnattendedPrebootRestart = 0 THEN @By ELSE UnattendedEnabledBy END
                WHERE Id = @Id
                """, Params(request, modifiedBy, at, id)),
            new("DELETE FROM Mod_restart_Windows WHERE PolicyId = @Id", new { Id = id }),
        ];
        // Windows are replaced wholesale: the delete plus one insert per new window run in the
        // same command list as the policy update.
        commands.AddRange(WindowCommands(id, request.Windows));
        await db.ExecuteInTransactionAsync(commands, ct);
        // Can still answer null if the policy was deleted between the existence check and this
        // read.
        return await GetPolicyAsync(id, ct);
    }

    /// <summary>
    /// True only when a row was actually removed.
    /// </summary>
    public async Task<bool> DeletePolicyAsync(long id, CancellationToken ct)
        => await db.ExecuteAsync("DELETE FROM Mod_restart_Policies WHERE Id = @Id", new { Id = id }, ct) > 0;

    /// <summary>Trims the free text and clears a blank description or schedule, so the name checks match the stored
    /// value.</summary>
    private static RestartPolicyRequest? Trimmed(RestartPolicyRequest? r) => r is null ? null : r with
    {
        Name = r.Name?.Trim() ?? "",
        Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim(),
        ScheduleCron = string.IsNullOrWhiteSpace(r.ScheduleCron) ? null : r.ScheduleCron.Trim(),
    };

    /// <summary>Refuses a policy the rules judge invalid, or one whose name duplicates another (unique ignoring case) —
    /// answered in the rules' own words.</summary>
    private async Task ThrowIfRefusedAsync(RestartPolicyRequest request, long? exceptId, CancellationToken ct)
    {
        // The rules judge the trimmed request and supply the wording of the refusal.
        if (RestartPolicyRules.Check(request) is { } problem)
            throw new ArgumentException(RestartPolicyRules.Message(problem), nameof(request));

        // LOWER narrows the candidates in SQL; the final decision is left to the rules' SameName
        // comparison.
        var others = await db.QueryAsync<NameRow>(
            "SELECT Id, Name FROM Mod_restart_Policies WHERE LOWER(Name) = LOWER(@Name)", new { request.Name }, ct);
        // On update the policy's own row is excluded; on create the null id never equals a row id,
        // so every match counts.
        if (others.Any(o => o.Id != exceptId && RestartPolicyRules.SameName(o.Name, request.Name)))
            throw new RestartDuplicatePolicyNameException(request.Name);
    }

    private static object Params(RestartPolicyRequest r, string by, DateTime at, long id = 0) => new
    {
        Id = id,
        r.Name,
        r.Description,
        Enabled = Flag(r.Enabled),
        r.DeadlineHours,
        r.FinalNoticeMinutes,
        // Stored descending.
        CountdownMinutes = string.Join(",", r.CountdownMinutes.OrderByDescending(x => x)),
        r.MaxSnoozes,
        r.SnoozeMinutes,
        SkipOnBattery = Flag(r.SkipOnBattery),
        ActiveUserBehaviour = r.ActiveUserBehaviour.ToString(),
        NoUserRestartImmediately = Flag(r.NoUserRestartImmediately),
        ServerMode = r.ServerMode.ToString(),
        RestartOnFileRenameOnly = Flag(r.RestartOnFileRenameOnly),
        r.JitterMinutes,
        r.RemoteSessionDeferMinutes,
        AllowUnattendedPrebootRestart = Flag(r.AllowUnattendedPrebootRestart),
        By = by,
        At = Stamp(at),
        r.MaxUptimeDays,
        r.ScheduleCron,
    };

    /// <summary>
    /// One insert command per window; an empty window list gives an empty command list.
    /// </summary>
    private static List<ModuleDbCommand> WindowCommands(long policyId, IReadOnlyList<RestartWindow> windows) =>
        windows.Select(w => new ModuleDbCommand(
            "INSERT INTO Mod_restart_Windows (PolicyId, DayMask, StartMinute, DurationMinutes) VALUES (@PolicyId, @DayMask, @StartMinute, @DurationMinutes)",
            new { PolicyId = policyId, w.DayMask, w.StartMinute, w.DurationMinutes })).ToList();

    /// <summary>
    /// Ascending priority, so the grant with the lowest number comes first.
    /// </summary>
    public async Task<IReadOnlyList<RestartAssignment>> GetAssignmentsAsync(CancellationToken ct)
        => (await db.QueryAsync<AssignmentRow>(SelectAssignment + " ORDER BY Priority", null, ct)).Select(ToAssignment).ToList();

    public async Task<RestartAssignment> CreateAssignmentAsync(RestartAssignmentRequest request, CancellationToken ct)
    {
        // The next priority after the current highest number — the new grant comes last until the administrator moves it.
        var max = (await db.QueryAsync<long?>("SELECT MAX(Priority) FROM Mod_restart_Assignments", null, ct)).FirstOrDefault() ?? 0;
        // An empty table gives a null MAX, read as 0, so the first grant gets priority 1; with
        // priorities 1, 2 and 3 the new one gets 4.
        var priority = (int)max + 1;

        await db.ExecuteAsync("""
            INSERT INTO Mod_restart_Assignments (PolicyId, TargetKind, TargetKey, Priority)
            VALUES (@PolicyId, @TargetKind, @TargetKey, @Priority)
            """, new
        {
            request.PolicyId,
            TargetKind = request.TargetKind.ToString(),
            request.TargetKey,
            Priority = priority,
        }, ct);

        // Read back the new grant with its id.
        var created = (await db.QueryAsync<AssignmentRow>(SelectAssignment + " WHERE Priority = @Priority",
            new { Priority = priority }, ct)).Single();
        // The read-back by priority depends on no other grant holding the number just assigned.
        return ToAssignment(created);
    }

    /// <summary>
    /// True only when a row was actually removed.
    /// </summary>
    public async Task<bool> DeleteAssignmentAsync(long id, CancellationToken ct)
        => await db.ExecuteAsync("DELETE FROM Mod_restart_Assignments WHERE Id = @Id", new { Id = id }, ct) > 0;

    public async Task<bool> ReorderAsync(IReadOnlyList<long> ids, CancellationToken ct)
    {
        var current = await db.QueryAsync<long>("SELECT Id FROM Mod_restart_Assignments", null, ct);
        var sent = ids.ToHashSet();
        // The list must be a permutation of the current ids: same count, no repeats, same set.
        // With current {7, 9}, sending [9, 9] passes the count test but its set has one member, so
        // it is refused.
        if (ids.Count != current.Count || ids.Count != sent.Count || !current.ToHashSet().SetEquals(sent))
            return false;

        // An empty table with an empty list is a valid reorder with nothing to write.
        if (ids.Count == 0)
            return true;

        // The reorder first parks every grant at a negative priority, so no intermediate write clashes with another grant's
        // priority, then writes the final order in the same transaction.
        List<ModuleDbCommand> commands =
        [
            new("UPDATE Mod_restart_Assignments SET Priority = -Priority WHERE Id IN @Ids", new { Ids = ids.ToArray() }),
        ];
        // Position i becomes priority i + 1, so sending [9, 7] gives 9 priority 1 and 7 priority
        // 2.
        commands.AddRange(ids.Select((id, i) => new ModuleDbCommand(
            "UPDATE Mod_restart_Assignments SET Priority = @Priority WHERE Id = @Id", new { Id = id, Priority = i + 1 })));
        await db.ExecuteInTransactionAsync(commands, ct);
        return true;
    }

    /// <summary>
    /// Booleans are stored as 0 or 1 and read back as any non-zero value meaning true.
    /// </summary>
    private static int Flag(bool value) => value ? 1 : 0;

    /// <summary>
    /// The value is formatted as given, with no time-zone conversion; the text keeps no
    /// DateTimeKind and no fractional seconds.
    /// </summary>
    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>Reads a column the store wrote — <c>yyyy/MM/dd HH:mm:ss</c> — culture-invariant, so every stamp reads the
    /// same way whatever the regional settings.</summary>
    private static DateTime Parse(string stamp)
        => DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Enum.Parse throws on text that names no member, and Parse throws on a stamp not in
    /// DateFormat; a countdown the rules can't parse becomes an empty list.
    /// </summary>
    private static RestartPolicyRecord ToPolicy(PolicyRow r, IReadOnlyList<RestartWindow> windows) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Description = r.Description,
        Enabled = r.Enabled != 0,
        Revision = (int)r.Revision,
        DeadlineHours = r.DeadlineHours is { } h ? (int)h : null,
        FinalNoticeMinutes = (int)r.FinalNoticeMinutes,
        CountdownMinutes = RestartPolicyRules.ParseCountdown(r.CountdownMinutes) ?? [],
        MaxSnoozes = (int)r.MaxSnoozes,
        SnoozeMinutes = (int)r.SnoozeMinutes,
        SkipOnBattery = r.SkipOnBattery != 0,
        ActiveUserBehaviour = Enum.Parse<ActiveUserBehaviour>(r.ActiveUserBehaviour),
        NoUserRestartImmediately = r.NoUserRestartImmediately != 0,
        ServerMode = Enum.Parse<ServerMode>(r.ServerMode),
        RestartOnFileRenameOnly = r.RestartOnFileRenameOnly != 0,
        JitterMinutes = (int)r.JitterMinutes,
        RemoteSessionDeferMinutes = (int)r.RemoteSessionDeferMinutes,
        AllowUnattendedPrebootRestart = r.AllowUnattendedPrebootRestart != 0,
        Windows = windows,
        CreatedBy = r.CreatedBy,
        CreatedAt = Parse(r.CreatedAt),
        ModifiedBy = r.ModifiedBy,
        ModifiedAt = r.ModifiedAt is { } m ? Parse(m) : null,
        UnattendedEnabledBy = r.UnattendedEnabledBy,
        MaxUptimeDays = r.MaxUptimeDays is { } u ? (int)u : null,
        ScheduleCron = r.ScheduleCron,
    };

    /// <summary>
    /// The stored kind text must name a RestartTargetKind member or Enum.Parse throws.
    /// </summary>
    private static RestartAssignment ToAssignment(AssignmentRow r) => new(
        r.Id, r.PolicyId, Enum.Parse<RestartTargetKind>(r.TargetKind), r.TargetKey, (int)r.Priority);

    /// <summary>
    /// Integer columns are held as long and narrowed to int in ToPolicy; enums, stamps and the
    /// countdown stay as text until mapped.
    /// </summary>
    private sealed class PolicyRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public long Enabled { get; set; }
        public long Revision { get; set; }
        /// <summary>
        /// Null means no deadline hours is stored and maps to a null int.
        /// </summary>
        public long? DeadlineHours { get; set; }
        public long FinalNoticeMinutes { get; set; }
        /// <summary>
        /// Comma-separated minutes, written in descending order by Params.
        /// </summary>
        public string CountdownMinutes { get; set; } = "";
        public long MaxSnoozes { get; set; }
        public long SnoozeMinutes { get; set; }
        public long SkipOnBattery { get; set; }
        public string ActiveUserBehaviour { get; set; } = "";
        public long NoUserRestartImmediately { get; set; }
        public string ServerMode { get; set; } = "";
        public long RestartOnFileRenameOnly { get; set; }
        public long JitterMinutes { get; set; }
        public long RemoteSessionDeferMinutes { get; set; }
        public long AllowUnattendedPrebootRestart { get; set; }
        public string CreatedBy { get; set; } = "";
        /// <summary>
        /// Text in DateFormat, parsed back by Parse.
        /// </summary>
        public string CreatedAt { get; set; } = "";
        public string? ModifiedBy { get; set; }
        /// <summary>
        /// Null until the first update, since the insert never sets it.
        /// </summary>
        public string? ModifiedAt { get; set; }
        public string? UnattendedEnabledBy { get; set; }
        public long? MaxUptimeDays { get; set; }
        public string? ScheduleCron { get; set; }
    }

    /// <summary>
    /// One schedule window as stored, keyed to its policy by PolicyId.
    /// </summary>
    private sealed class WindowRow
    {
        public long PolicyId { get; set; }
        public long DayMask { get; set; }
        public long StartMinute { get; set; }
        public long DurationMinutes { get; set; }
    }

    private sealed class AssignmentRow
    {
        public long Id { get; set; }
        public long PolicyId { get; set; }
        public string TargetKind { get; set; } = "";
        public string TargetKey { get; set; } = "";
        public long Priority { get; set; }
    }

    /// <summary>
    /// Candidate rows for the duplicate-name check; the Id lets an update skip its own row.
    /// </summary>
    private sealed class NameRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }
}
