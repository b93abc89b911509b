using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Power;

/// <summary>Reads and writes policies and assignments.</summary>
/// <remarks>
/// Values are grouped per policy in memory rather than with a join.
/// </remarks>
public sealed class PowerPolicyStore : IPowerPolicyStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private const string SelectPolicy =
        "SELECT Id, Name, Description, Enabled, CreatedBy, CreatedAt, ModifiedBy, ModifiedAt FROM Mod_power_Policies";

    private const string SelectAssignment =
        "SELECT Id, PolicyId, TargetKind, TargetKey, Priority FROM Mod_power_Assignments";

    private readonly IModuleDb _db;

    // Nullable because the store is also used where there is no event infrastructure, and a
    // quiet store is still correct.
    private readonly IEventPublisher? _events;

    public PowerPolicyStore(IModuleDb db, IEventPublisher? events = null)
    {
        _db = db;
        _events = events;
    }

    private ValueTask ChangedAsync(Guid? agentId = null) =>
        _events?.PublishAsync(new PowerTargetingChangedEvent(DateTime.Now, agentId)) ?? ValueTask.CompletedTask;

    // Only an agent target narrows the change. Any other target is treated as a fleet-wide
    // change and the event carries no agent id.
    private static Guid? TargetedAgent(PowerTargetKind kind, string targetKey) =>
        kind == PowerTargetKind.Agent && Guid.TryParse(targetKey, out var agentId) ? agentId : null;

    // ----- Policies -----

    public async Task<IReadOnlyList<PowerPolicy>> GetPoliciesAsync(CancellationToken ct)
    {
        var rows = await _db.QueryAsync<PolicyRow>(
            $"{SelectPolicy} ORDER BY Name", ct: ct);

        return await WithValuesAsync(rows, onlyPolicyId: null, ct);
    }

    public async Task<PowerPolicy?> GetPolicyAsync(long id, CancellationToken ct)
    {
        var rows = await _db.QueryAsync<PolicyRow>(
            $"{SelectPolicy} WHERE Id = @Id", new { Id = id }, ct);

        return (await WithValuesAsync(rows, id, ct)).FirstOrDefault();
    }

    /// <summary>Joins each policy row onto its values, one query for all of them.</summary>
    /// <param name="onlyPolicyId">
    /// Fetch just this policy's values when a single policy was asked for.
    /// </param>
    private async Task<IReadOnlyList<PowerPolicy>> WithValuesAsync(
        IReadOnlyList<PolicyRow> rows, long? onlyPolicyId, CancellationToken ct)
    {
        if (rows.Count == 0)
            return Array.Empty<PowerPolicy>();

        // With no policy id the values of every policy are read, and those with no matching row
        // are dropped by the lookup below.
        var value = onlyPolicyId is null
            ? "SELECT PolicyId, SettingKey, AcValue, DcValue FROM Mod_power_PolicyValues"
            : "SELECT PolicyId, SettingKey, AcValue, DcValue FROM Mod_power_PolicyValues WHERE PolicyId = @Id";

        var values = await _db.QueryAsync<ValueRow>(value, new { Id = onlyPolicyId }, ct);

        // A policy with no stored values maps to the shared empty dictionary rather than null.
        var byPolicy = values
            .GroupBy(v => v.PolicyId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyDictionary<string, PowerValue>)g.ToDictionary(
                    v => v.SettingKey,
                    v => new PowerValue(Narrow(v.AcValue), Narrow(v.DcValue)),
                    StringComparer.Ordinal));

        return rows.Select(r => ToPolicy(r, byPolicy.GetValueOrDefault(r.Id) ?? Empty)).ToList();
    }

    public async Task<PowerPolicy> CreatePolicyAsync(
        PowerPolicyRequest request, string createdBy, DateTime at, CancellationToken ct)
    {
        // The request is never null here; Trimmed returns null only for a null argument, and
        // callers pass a non-null request.
        request = Trimmed(request)!;
        // Validation runs on the trimmed text, so "  Eco " and "Eco" count as the same name.
        await ThrowIfRefusedAsync(request, exceptId: null, ct);

        await _db.ExecuteAsync(@"INSERT INTO Mod_power_Policies (Name, Description, Enabled, CreatedBy, CreatedAt)
VALUES (@Name, @Description, @Enabled, @CreatedBy, @CreatedAt)",
            new
            {
                request.Name,
                request.Description,
                Enabled = request.Enabled ? 1 : 0,
                CreatedBy = createdBy,
                CreatedAt = Stamp(at),
            },
            ct);

        // The new id is found by name, which works because the validation above refuses a second
        // policy with the same name; Single throws if that ever stops holding.
        var ids = await _db.QueryAsync<long>(
            "SELECT Id FROM Mod_power_Policies WHERE Name = @Name", new { request.Name }, ct);
        var id = ids.Single();

        // The values go in after the policy row and outside its insert, so a failure here leaves
        // the policy with no values.
        var commands = ValueCommands(id, request.Values);
        if (commands is not null && commands.Count > 0)
            await _db.ExecuteInTransactionAsync(commands, ct);

        return (await GetPolicyAsync(id, ct))!;
    }

    public async Task<PowerPolicy?> UpdatePolicyAsync(
        long id, PowerPolicyRequest request, string modifiedBy, DateTime at, CancellationToken ct)
    {
        request = Trimmed(request)!;
        await ThrowIfRefusedAsync(request, exceptId: id, ct);

        // Checked after validation, so a bad request for a missing id still throws rather than
        // returning null.
        if (await GetPolicyAsync(id, ct) is null)
            return null;

        // The update, the removal of the old values and the new inserts run in one transaction, so
        // readers see either the old value set or the new one.
        var commands = new List<ModuleDbCommand>
        {
            new(@"UPDATE Mod_power_Policies SET Name = @Name, Description = @Description, Enabled = @Enabled,
    ModifiedBy = @ModifiedBy, ModifiedAt = @ModifiedAt
WHERE Id = @Id",
                new
                {
                    Id = id,
                    request.Name,
                    request.Description,
                    Enabled = request.Enabled ? 1 : 0,
                    ModifiedBy = modifiedBy,
                    ModifiedAt = Stamp(at),
                }),
            new("DELETE FROM Mod_power_PolicyValues WHERE PolicyId = @Id", new { Id = id }),
        };

        commands.AddRange(ValueCommands(id, request.Values));
        await _db.ExecuteInTransactionAsync(commands, ct);
        // Fleet-wide: a policy is one row however many assignments reach it.
        await ChangedAsync();
        // Reading back after the event means the returned policy reflects the committed state.
        return await GetPolicyAsync(id, ct);
    }

    public async Task<bool> DeletePolicyAsync(long id, CancellationToken ct)
    {
        // The foreign keys cascade, so assignments go with it.
        var affected = await _db.ExecuteAsync(
            "DELETE FROM Mod_power_Policies WHERE Id = @Id", new { Id = id }, ct);

        // No row deleted means the id was unknown; no event is published for it.
        if (affected == 0)
            return false;

        await ChangedAsync();
        return true;
    }

    /// <summary>Trims the string fields, leaving the key text and the values alone.</summary>
    private static PowerPolicyRequest? Trimmed(PowerPolicyRequest? request) => request is null
        ? null
        : request with
        {
            Name = request.Name?.Trim() ?? "",
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim(),
        };

    /// <summary>One insert per setting key.</summary>
    private static List<ModuleDbCommand> ValueCommands(long policyId, IReadOnlyDictionary<string, PowerValue>? values) =>
        (values ?? new Dictionary<string, PowerValue>()).Select(kv => new ModuleDbCommand(
            "INSERT INTO Mod_power_PolicyValues (PolicyId, SettingKey, AcValue, DcValue) VALUES (@PolicyId, @Key, @Ac, @Dc)",
            new
            {
                PolicyId = policyId,
                Key = kv.Key,
                Ac = kv.Value?.Ac,
                Dc = kv.Value?.Dc,
            })).ToList();

    // ----- Validation -----

    /// <summary>Runs the pure rule set, then the one check that needs the database.</summary>
    /// <remarks>
    /// The name comparison is <see cref="PowerPolicyRules.SameName"/>, so every check agrees about
    /// which names are the same.
    /// </remarks>
    private async Task ThrowIfRefusedAsync(PowerPolicyRequest request, long? exceptId, CancellationToken ct)
    {
        var problem = PowerPolicyRules.Check(request);
        if (problem is not null)
            throw new ArgumentException(PowerPolicyRules.Message(problem), nameof(request));

        // The database narrows the candidates case-insensitively; SameName then makes the final
        // decision so this check agrees with the pure rules.
        var rows = await _db.QueryAsync<NameRow>(
            "SELECT Id, Name FROM Mod_power_Policies WHERE LOWER(Name) = LOWER(@Name)",
            new { request.Name },
            ct);

        // exceptId lets an update keep its own name; on create it is null and every match counts.
        if (rows.Any(o => o.Id != exceptId && PowerPolicyRules.SameName(o.Name, request.Name)))
            throw new PowerDuplicatePolicyNameException(request.Name);
    }

    /// <summary>A name matching the one asked for case-insensitively.</summary>
    private sealed class NameRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    // ----- Assignments -----

    public async Task<IReadOnlyList<PowerAssignment>> GetAssignmentsAsync(CancellationToken ct)
    {
        var rows = await _db.QueryAsync<AssignmentRow>(
            $"{SelectAssignment} ORDER BY Priority", ct: ct);

        return rows.Select(ToAssignment).ToList();
    }

    public async Task<PowerAssignment> CreateAssignmentAsync(PowerAssignmentRequest request, CancellationToken ct)
    {
        // Appended at the end of the priority order.
        var last = await _db.QueryAsync<long?>(
            @"SELECT MAX(Priority) FROM Mod_power_Assignments", ct: ct);

        // An empty table gives MAX as null, so the first assignment gets priority 1; later ones
        // get the highest plus one.
        var priority = (int)(last.FirstOrDefault() ?? 0) + 1;

        await _db.ExecuteAsync(
            "INSERT INTO Mod_power_Assignments (PolicyId, TargetKind, TargetKey, Priority) VALUES (@PolicyId, @TargetKind, @TargetKey, @Priority)",
            new
            {
                request.PolicyId,
                TargetKind = request.TargetKind.ToString(),
                request.TargetKey,
                Priority = priority,
            },
            ct);

        // Priority is unique, so looking the new row up by it finds exactly this insert.
        var rows = await _db.QueryAsync<AssignmentRow>(
            $"{SelectAssignment} WHERE Priority = @Priority", new { Priority = priority }, ct);

        var created = rows.Select(ToAssignment).Single();
        // Only an agent target with a parseable Guid narrows the event to that agent; every other
        // target reaches the whole fleet.
        await ChangedAsync(TargetedAgent(created.TargetKind, created.TargetKey));
        return created;
    }

    public async Task<bool> DeleteAssignmentAsync(long id, CancellationToken ct)
    {
        // Read before the delete - once the row is gone there is nothing left to say which agent
        // lost a policy.
        var found = await _db.QueryAsync<AssignmentRow>(
            $"{SelectAssignment} WHERE Id = @Id", new { Id = id }, ct);

        var row = found.FirstOrDefault();

        var affected = await _db.ExecuteAsync(
            "DELETE FROM Mod_power_Assignments WHERE Id = @Id", new { Id = id }, ct);

        if (affected == 0)
            return false;

        // If the row vanished between the read and the delete but the delete still affected it,
        // row is null and the change is treated as fleet-wide.
        await ChangedAsync(row is null ? null : TargetedAgent(ToAssignment(row).TargetKind, row.TargetKey));
        return true;
    }

    public async Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIdsInPriorityOrder, CancellationToken ct)
    {
        var existing = await _db.QueryAsync<long>(
            "SELECT Id FROM Mod_power_Assignments", ct: ct);

        var requested = assignmentIdsInPriorityOrder;

        // Must be exactly the same set of rows: a partial list would leave two assignments on the
        // same priority, whose relative order is then undefined.
        if (requested.Count != existing.Count
            || requested.Distinct().Count() != requested.Count
            || !existing.ToHashSet().SetEquals(requested))
        {
            return false;
        }

        // An empty list matched an empty table above; there is nothing to rewrite and no event.
        if (requested.Count == 0)
            return true;

        // Park the priorities first. The unique index forbids two rows sharing one, so rewriting
        // any of them in place collides with a row not yet moved. Negating them frees the whole
        // set, after which nothing the loop writes can collide. A transaction keeps a reader from
        // ever seeing the half-finished state.
        var commands = new List<ModuleDbCommand>
        {
            new(@"UPDATE Mod_power_Assignments SET Priority = -Priority WHERE Id IN @Ids",
                new { Ids = requested.ToArray() }),
        };

        // Priorities are renumbered densely from 1 in list order, e.g. ids [7, 3, 9] get
        // priorities 1, 2, 3.
        commands.AddRange(requested.Select((id, i) => new ModuleDbCommand(
            "UPDATE Mod_power_Assignments SET Priority = @Priority WHERE Id = @Id",
            new { Id = id, Priority = i + 1 })));

        await _db.ExecuteInTransactionAsync(commands, ct);
        // Any agent's resolved policy may have changed, so the change is fleet-wide.
        await ChangedAsync();
        return true;
    }

    // ----- Mapping -----

    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Stamps are fixed-format invariant-culture strings with no time zone, e.g. "2024/01/05
    /// 13:07:00"; a stored value in any other shape throws.
    /// </summary>
    private static DateTime Parse(string stamp) =>
        DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>SQLite hands back <c>integer</c> columns as <c>long</c>; the entity stores <c>int</c>.</summary>
    private static int? Narrow(long? value) => value is null ? null : (int)value.Value;

    private sealed class PolicyRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public long Enabled { get; set; }
        public string CreatedBy { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? ModifiedBy { get; set; }
        public string? ModifiedAt { get; set; }
    }

    private sealed class ValueRow
    {
        public long PolicyId { get; set; }
        public string SettingKey { get; set; } = "";
        public long? AcValue { get; set; }
        public long? DcValue { get; set; }
    }

    private sealed class AssignmentRow
    {
        public long Id { get; set; }
        public long PolicyId { get; set; }
        public long Priority { get; set; }
        public string TargetKind { get; set; } = "";
        public string TargetKey { get; set; } = "";
    }

    private static readonly IReadOnlyDictionary<string, PowerValue> Empty =
        new Dictionary<string, PowerValue>();

    private static PowerPolicy ToPolicy(PolicyRow r, IReadOnlyDictionary<string, PowerValue> values) => new(
        r.Id, r.Name, r.Description, r.Enabled != 0,
        r.CreatedBy, Parse(r.CreatedAt),
        r.ModifiedBy, r.ModifiedAt is null ? null : Parse(r.ModifiedAt),
        values);

    private static PowerAssignment ToAssignment(AssignmentRow r) => new(
        r.Id, r.PolicyId, Enum.Parse<PowerTargetKind>(r.TargetKind), r.TargetKey, (int)r.Priority);
}
