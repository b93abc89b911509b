using System.Globalization;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// All SQL on the policy, assignment and override tables. Booleans are INTEGER 0/1 and timestamps text in
/// <c>yyyy/MM/dd HH:mm:ss</c>, as in the module's other stores.
/// </summary>
public sealed class BitlockerPolicyStore : IBitlockerPolicyStore
{
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private const string SelectPolicy = """
        SELECT Id, Name, Description, Enabled, EncryptionMethod, EncryptFullVolume, OsProtector, RequireEscrowBeforeEnable,
               AutoProtect, CreatedBy, CreatedAt, ModifiedBy, ModifiedAt, PinSetBy, PinSetAt
        FROM Mod_bitlocker_Policies
        """;

    private readonly IModuleDb _db;
    private readonly IAuditProvider? _audit;
    private readonly ILogger<BitlockerPolicyStore> _logger;
    private readonly IEventPublisher? _events;

    public BitlockerPolicyStore(IModuleDb db, ILogger<BitlockerPolicyStore> logger, IAuditProvider? audit = null, IEventPublisher? events = null)
    {
        _db = db;
        _logger = logger;
        _audit = audit;
        _events = events;
    }

    public async Task<IReadOnlyList<BitlockerPolicy>> GetPoliciesAsync(CancellationToken ct = default) =>
        (await _db.QueryAsync<PolicyRow>(SelectPolicy + " ORDER BY Name", null, ct)).Select(ToPolicy).ToList();

    public async Task<BitlockerPolicy?> GetPolicyAsync(long id, CancellationToken ct = default) =>
        (await _db.QueryAsync<PolicyRow>(SelectPolicy + " WHERE Id = @Id", new { Id = id }, ct)).Select(ToPolicy).FirstOrDefault();

    public async Task<BitlockerPolicy> CreatePolicyAsync(BitlockerPolicyRequest request, string user, CancellationToken ct = default)
    {
        await CheckAsync(request, null, ct);
        var ids = await _db.QueryAsync<long>("""
            INSERT INTO Mod_bitlocker_Policies (Name, Description, Enabled, EncryptionMethod, EncryptFullVolume, OsProtector,
                RequireEscrowBeforeEnable, AutoProtect, CreatedBy, CreatedAt)
            VALUES (@Name, @Description, @Enabled, @EncryptionMethod, @EncryptFullVolume, @OsProtector,
                @RequireEscrowBeforeEnable, @AutoProtect, @User, @At)
            RETURNING Id
            """, Values(request, user), ct);
        var policy = (await GetPolicyAsync(ids[0], ct))!;
        await AuditAsync(BitlockerAuditEvents.PolicyChanged, user, "Create", "BitlockerPolicy", policy.Id.ToString(),
            $"Created the BitLocker policy '{policy.Name}'.", null, ct);
        await ChangedAsync(null);
        return policy;
    }

    public async Task<BitlockerPolicy?> UpdatePolicyAsync(long id, BitlockerPolicyRequest request, string user, CancellationToken ct = default)
    {
        await CheckAsync(request, id, ct);
        var changed = await _db.ExecuteAsync("""
            UPDATE Mod_bitlocker_Policies SET Name = @Name, Description = @Description, Enabled = @Enabled,
                EncryptionMethod = @EncryptionMethod, EncryptFullVolume = @EncryptFullVolume, OsProtector = @OsProtector,
                RequireEscrowBeforeEnable = @RequireEscrowBeforeEnable, AutoProtect = @AutoProtect,
                ModifiedBy = @User, ModifiedAt = @At
            WHERE Id = @Id
            """, Values(request, user, id), ct);
        if (changed == 0)
            return null;
        var policy = (await GetPolicyAsync(id, ct))!;
        await AuditAsync(BitlockerAuditEvents.PolicyChanged, user, "Update", "BitlockerPolicy", id.ToString(),
            $"Changed the BitLocker policy '{policy.Name}'.", null, ct);
        await ChangedAsync(null);
        return policy;
    }

    public async Task<bool> DeletePolicyAsync(long id, string user, CancellationToken ct = default)
    {
        var policy = await GetPolicyAsync(id, ct);
        if (policy is null || await _db.ExecuteAsync("DELETE FROM Mod_bitlocker_Policies WHERE Id = @Id", new { Id = id }, ct) == 0)
            return false;
        await AuditAsync(BitlockerAuditEvents.PolicyChanged, user, "Delete", "BitlockerPolicy", id.ToString(),
            $"Deleted the BitLocker policy '{policy.Name}' and its assignments.", null, ct);
        await ChangedAsync(null);
        return true;
    }

    public async Task<IReadOnlyList<BitlockerAssignment>> GetAssignmentsAsync(CancellationToken ct = default) =>
        (await _db.QueryAsync<AssignmentRow>(
            "SELECT Id, PolicyId, TargetKind, TargetKey, Priority FROM Mod_bitlocker_Assignments ORDER BY Priority", null, ct))
        .Select(r => new BitlockerAssignment(r.Id, r.PolicyId, Enum.Parse<BitlockerTargetKind>(r.TargetKind), r.TargetKey, r.Priority))
        .ToList();

    public async Task<BitlockerAssignment?> AddAssignmentAsync(BitlockerAssignmentRequest request, string user, CancellationToken ct = default)
    {
        if (BitlockerPolicyRules.Check(request) is { } error)
            throw new ArgumentException(BitlockerPolicyRules.Message(error));
        var key = request.TargetKey?.Trim() ?? "";
        // The column is NOT NULL and an agent is named by its id; the length rule leaves these to the store.
        if (key.Length == 0 || (request.TargetKind == BitlockerTargetKind.Agent && !Guid.TryParse(key, out _)))
            throw new ArgumentException("A targetKey is required; an Agent target is the agent id.");
        if (request.TargetKind == BitlockerTargetKind.Agent)
            key = Guid.Parse(key).ToString();
        var policy = await GetPolicyAsync(request.PolicyId, ct);
        if (policy is null)
            return null;
        var ids = await _db.QueryAsync<long>("""
            INSERT INTO Mod_bitlocker_Assignments (PolicyId, TargetKind, TargetKey, Priority)
            SELECT @PolicyId, @TargetKind, @TargetKey, COALESCE(MAX(Priority), 0) + 1 FROM Mod_bitlocker_Assignments
            RETURNING Id
            """, new { request.PolicyId, TargetKind = request.TargetKind.ToString(), TargetKey = key }, ct);
        var assignment = (await GetAssignmentsAsync(ct)).First(a => a.Id == ids[0]);
        await AuditAsync(BitlockerAuditEvents.AssignmentChanged, user, "Create", "BitlockerAssignment", assignment.Id.ToString(),
            $"Assigned the BitLocker policy '{policy.Name}' to {request.TargetKind} '{key}'.", null, ct);
        await ChangedAsync(Targeted(assignment));
        return assignment;
    }

    public async Task<bool> DeleteAssignmentAsync(long id, string user, CancellationToken ct = default)
    {
        var assignment = (await GetAssignmentsAsync(ct)).FirstOrDefault(a => a.Id == id);
        if (assignment is null || await _db.ExecuteAsync("DELETE FROM Mod_bitlocker_Assignments WHERE Id = @Id", new { Id = id }, ct) == 0)
            return false;
        await AuditAsync(BitlockerAuditEvents.AssignmentChanged, user, "Delete", "BitlockerAssignment", id.ToString(),
            $"Removed the BitLocker assignment to {assignment.TargetKind} '{assignment.TargetKey}'.", null, ct);
        await ChangedAsync(Targeted(assignment));
        return true;
    }

    public async Task<bool> ReorderAsync(BitlockerReorderRequest request, string user, CancellationToken ct = default)
    {
        var ids = request.AssignmentIds ?? [];
        if (ids.Count > BitlockerPolicyRules.MaxReorderCount)
            throw new ArgumentException(BitlockerPolicyRules.Message(BitlockerInputError.TooManyAssignments));
        var current = (await GetAssignmentsAsync(ct)).ToDictionary(a => a.Id);
        if (ids.Count == 0 || ids.Distinct().Count() != ids.Count || ids.Any(id => !current.ContainsKey(id)))
            return false;
        var priorities = ids.Select(id => current[id].Priority).Order().ToList();
        // Priority is unique across all assignments, so the new values go in negated first and are
        // turned positive in one statement at the end.
        var commands = ids.Select((id, i) => new ModuleDbCommand(
                "UPDATE Mod_bitlocker_Assignments SET Priority = @Priority WHERE Id = @Id", new { Id = id, Priority = -priorities[i] }))
            .Append(new ModuleDbCommand("UPDATE Mod_bitlocker_Assignments SET Priority = -Priority WHERE Priority < 0", new { }))
            .ToList();
        await _db.ExecuteInTransactionAsync(commands, ct);
        await AuditAsync(BitlockerAuditEvents.AssignmentChanged, user, "Reorder", "BitlockerAssignment", null,
            $"Reordered {ids.Count} BitLocker assignments.", null, ct);
        await ChangedAsync(null);
        return true;
    }

    public async Task<BitlockerOverride?> GetOverrideAsync(Guid agentId, CancellationToken ct = default) =>
        (await _db.QueryAsync<OverrideRow>("SELECT AgentId, Mode, SetBy, SetAt, Reason FROM Mod_bitlocker_Overrides WHERE AgentId = @AgentId",
            new { AgentId = agentId.ToString() }, ct)).Select(ToOverride).FirstOrDefault();

    public async Task<IReadOnlyList<BitlockerOverride>> GetOverridesAsync(CancellationToken ct = default) =>
        (await _db.QueryAsync<OverrideRow>("SELECT AgentId, Mode, SetBy, SetAt, Reason FROM Mod_bitlocker_Overrides ORDER BY SetAt", null, ct))
        .Select(ToOverride).ToList();

    public async Task<BitlockerOverride> SetOverrideAsync(Guid agentId, BitlockerOverrideMode mode, string? reason, string user, CancellationToken ct = default)
    {
        var at = DateTime.Now;
        reason = string.IsNullOrWhiteSpace(reason) ? null : BitlockerAudit.OneLine(reason, BitlockerPolicyRules.MaxDescriptionLength);
        await _db.ExecuteAsync("""
            INSERT INTO Mod_bitlocker_Overrides (AgentId, Mode, SetBy, SetAt, Reason) VALUES (@AgentId, @Mode, @User, @At, @Reason)
            ON CONFLICT (AgentId) DO UPDATE SET Mode = excluded.Mode, SetBy = excluded.SetBy, SetAt = excluded.SetAt, Reason = excluded.Reason
            """, new { AgentId = agentId.ToString(), Mode = mode.ToString(), User = user, At = Stamp(at), Reason = reason }, ct);
        await AuditAsync(BitlockerAuditEvents.OverrideChanged, user, "Set", "BitlockerOverride", agentId.ToString(),
            $"Set the BitLocker override of agent {agentId} to {mode}.", agentId, ct);
        await ChangedAsync(agentId);
        return new BitlockerOverride(agentId, mode, user, Parse(Stamp(at))!.Value, reason);
    }

    public async Task<bool> ClearOverrideAsync(Guid agentId, string user, CancellationToken ct = default)
    {
        if (await _db.ExecuteAsync("DELETE FROM Mod_bitlocker_Overrides WHERE AgentId = @AgentId", new { AgentId = agentId.ToString() }, ct) == 0)
            return false;
        await AuditAsync(BitlockerAuditEvents.OverrideChanged, user, "Clear", "BitlockerOverride", agentId.ToString(),
            $"Cleared the BitLocker override of agent {agentId}.", agentId, ct);
        await ChangedAsync(agentId);
        return true;
    }

    /// <summary>The rules, then the name: uniqueness is trimmed and case-insensitive, which the index alone is not.</summary>
    private async Task CheckAsync(BitlockerPolicyRequest request, long? self, CancellationToken ct)
    {
        if (BitlockerPolicyRules.Check(request) is { } error)
            throw new ArgumentException(BitlockerPolicyRules.Message(error));
        if ((await GetPoliciesAsync(ct)).Any(p => p.Id != self && BitlockerPolicyRules.SameName(p.Name, request.Name)))
            throw new BitlockerDuplicatePolicyNameException(request.Name.Trim());
    }

    private static object Values(BitlockerPolicyRequest r, string user, long id = 0) => new
    {
        Id = id,
        Name = r.Name.Trim(),
        Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim(),
        Enabled = r.Enabled ? 1 : 0,
        EncryptionMethod = r.EncryptionMethod.ToString(),
        EncryptFullVolume = r.EncryptFullVolume ? 1 : 0,
        OsProtector = r.OsProtector.ToString(),
        RequireEscrowBeforeEnable = r.RequireEscrowBeforeEnable ? 1 : 0,
        AutoProtect = r.AutoProtect ? 1 : 0,
        User = user,
        At = Stamp(DateTime.Now)
    };

    private static Guid? Targeted(BitlockerAssignment a) =>
        a.TargetKind == BitlockerTargetKind.Agent && Guid.TryParse(a.TargetKey, out var id) ? id : null;

    private ValueTask ChangedAsync(Guid? agentId) =>
        _events?.PublishAsync(new BitlockerTargetingChangedEvent(DateTime.Now, agentId)) ?? ValueTask.CompletedTask;

    private Task AuditAsync(string type, string user, string action, string resourceType, string? resourceId, string description,
        Guid? agentId, CancellationToken ct) =>
        BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = type,
            Username = user,
            AgentId = agentId,
            ResourceType = resourceType,
            ResourceId = resourceId,
            Action = action,
            Description = description,
            Success = true
        }, ct);

    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime? Parse(string? stamp) =>
        stamp is null ? null : DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    private static BitlockerPolicy ToPolicy(PolicyRow r) => new(
        r.Id, r.Name, r.Description, r.Enabled != 0,
        Enum.Parse<BitlockerEncryptionMethod>(r.EncryptionMethod), r.EncryptFullVolume != 0,
        Enum.Parse<BitlockerOsProtector>(r.OsProtector), r.RequireEscrowBeforeEnable != 0, r.AutoProtect != 0,
        r.CreatedBy, Parse(r.CreatedAt)!.Value, r.ModifiedBy, Parse(r.ModifiedAt), r.PinSetBy, Parse(r.PinSetAt));

    private static BitlockerOverride ToOverride(OverrideRow r) =>
        new(Guid.Parse(r.AgentId), Enum.Parse<BitlockerOverrideMode>(r.Mode), r.SetBy, Parse(r.SetAt)!.Value, r.Reason);

    private sealed class PolicyRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public int Enabled { get; set; }
        public string EncryptionMethod { get; set; } = "";
        public int EncryptFullVolume { get; set; }
        public string OsProtector { get; set; } = "";
        public int RequireEscrowBeforeEnable { get; set; }
        public int AutoProtect { get; set; }
        public string CreatedBy { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? ModifiedBy { get; set; }
        public string? ModifiedAt { get; set; }
        public string? PinSetBy { get; set; }
        public string? PinSetAt { get; set; }
    }

    private sealed class AssignmentRow
    {
        public long Id { get; set; }
        public long PolicyId { get; set; }
        public string TargetKind { get; set; } = "";
        public string TargetKey { get; set; } = "";
        public int Priority { get; set; }
    }

    private sealed class OverrideRow
    {
        public string AgentId { get; set; } = "";
        public string Mode { get; set; } = "";
        public string SetBy { get; set; } = "";
        public string SetAt { get; set; } = "";
        public string? Reason { get; set; }
    }
}
