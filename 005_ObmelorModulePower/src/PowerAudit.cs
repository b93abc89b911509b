using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Obmelor.Audit.Abstractions;

namespace Obmelor.Module.Power;

/// <summary>
/// The few <c>power.*</c> rows the module records directly (the rest - the shared login/export/errors - are
/// the host's).
/// </summary>
internal static class PowerAudit
{
    /// <summary>Caps a free-text value dropped onto the timeline; the full value lives in the metadata.</summary>
    private const int MaxName = 200;

    /// <summary>
    /// Flattens a free-text value to a single line and cuts it to at most max characters, so a long
    /// or multi-line name cannot stretch the timeline entry; the untrimmed value still goes into
    /// the metadata.
    /// </summary>
    private static string OneLine(string? text, int max)
    {
        // Sanitize runs before the length check, so the cap applies to the cleaned text: a
        // 250-character name becomes its first 200 characters.
        string flat = PowerController.Sanitize(text);
        // The range slice is only reached when the text is longer than max, so it never runs past
        // the end of the string.
        return flat.Length <= max ? flat : flat[..max];
    }

    /// <summary>Created / Edited / Deleted on a policy, with the settings it manages.</summary>
    public static AuditEvent Policy(string action, PowerPolicy p, string? user, IReadOnlyList<PowerAssignment>? cascaded = null) => new()
    {
        Username = user,
        Success = true,
        EventType = "power.policy-changed",
        Action = action,
        ResourceType = nameof(PowerPolicy),
        ResourceId = p.Id.ToString(),
        Description = $"{action}d power policy '{OneLine(p.Name, MaxName)}' ({p.Values.Count} of {PowerCatalog.All.Count} settings managed, "
                    + (p.Enabled ? "enabled" : "disabled") + ").",
        Metadata = JsonSerializer.Serialize(new
        {
            policyId = p.Id,
            name = p.Name,
            enabled = p.Enabled,
            settings = p.Values.Count,
            values = p.Values.OrderBy(v => v.Key, System.StringComparer.Ordinal)
                             .Select(v => new { key = v.Key, ac = v.Value.Ac, dc = v.Value.Dc }),
            // A delete also removes the assignments riding on the policy: recorded here because they are
            // already gone by the time anyone opens the entry. Only a delete supplies them - elsewhere it is null.
            cascadedAssignments = cascaded?.Select(a => new { assignmentId = a.Id, target = a.TargetKind.ToString(), targetKey = a.TargetKey, priority = a.Priority })
        })
    };

    /// <summary>An assignment added at a scope (machine / organisation / fleet).</summary>
    public static AuditEvent AssignmentCreated(PowerAssignment a, string? policyName, string? user) => new()
    {
        Username = user,
        Success = true,
        EventType = "power.assignment-changed",
        Action = "Create",
        ResourceType = nameof(PowerAssignment),
        ResourceId = a.Id.ToString(),
        Description = $"Assigned power policy '{OneLine(policyName, MaxName)}' to {a.TargetKind} "
                    + $"'{OneLine(a.TargetKey, MaxName)}' at priority {a.Priority}.",
        Metadata = JsonSerializer.Serialize(new
        {
            assignmentId = a.Id,
            policyId = a.PolicyId,
            target = a.TargetKind.ToString(),
            targetKey = a.TargetKey,
            priority = a.Priority
        })
    };

    /// <summary>An assignment removed, with the policy it pointed at and the scope it sat on.</summary>
    public static AuditEvent AssignmentDeleted(PowerAssignment a, string? policyName, string? user) => new()
    {
        Username = user,
        Success = true,
        EventType = "power.assignment-changed",
        Action = "Delete",
        ResourceType = nameof(PowerAssignment),
        ResourceId = a.Id.ToString(),
        Description = $"Removed the assignment of power policy '{OneLine(policyName ?? "#" + a.PolicyId, MaxName)}' from {a.TargetKind} "
                    + $"'{OneLine(a.TargetKey, MaxName)}' (priority {a.Priority}).",
        Metadata = JsonSerializer.Serialize(new
        {
            assignmentId = a.Id,
            policyId = a.PolicyId,
            policyName,
            target = a.TargetKind.ToString(),
            targetKey = a.TargetKey,
            priority = a.Priority
        })
    };

    /// <summary>The whole ordering at once - the order is the rule, so it is recorded as the full sequence.</summary>
    public static AuditEvent Reordered(IReadOnlyList<long> ids, string? user) => new()
    {
        Username = user,
        Success = true,
        EventType = "power.assignment-changed",
        Action = "Reorder",
        ResourceType = nameof(PowerAssignment),
        Description = "Reordered the power assignments (highest precedence first): " + string.Join(", ", ids) + ".",
        Metadata = JsonSerializer.Serialize(new { ids })
    };

    /// <summary>
    /// The master switch, audited as an exceptional event. It is the difference between an agent applying
    /// what it is sent and applying nothing, so its movements are recorded, both ways.
    /// </summary>
    public static AuditEvent EnforcementToggled(bool previous, bool enabled, string? user) => new()
    {
        EventType = "power.enforcement-toggled",
        Severity = AuditSeverity.Warning,
        Username = user,
        Success = true,
        Action = enabled ? "Enable" : "Disable",
        ResourceType = nameof(PowerSettings),
        ResourceId = nameof(PowerSettings.EnforcementEnabled),
        OldValue = previous.ToString(),
        NewValue = enabled.ToString(),
        Description = "Power enforcement turned " + (enabled ? "ON - agents are now sent their resolved power policy"
                                                             : "OFF - nothing is sent to agents") + ".",
        Metadata = JsonSerializer.Serialize(new { enabled, previous })
    };

    /// <summary>The re-apply companion to enforcement, audited the same way.</summary>
    public static AuditEvent AutoConvergeToggled(bool previous, bool enabled, string? user) => new()
    {
        EventType = "power.enforcement-toggled",
        Severity = AuditSeverity.Warning,
        Username = user,
        Success = true,
        Action = enabled ? "Enable" : "Disable",
        ResourceType = nameof(PowerSettings),
        ResourceId = nameof(PowerSettings.AutoConvergeEnabled),
        OldValue = previous.ToString(),
        NewValue = enabled.ToString(),
        Description = "Power auto-converge turned " + (enabled ? "ON - drifting agents are now re-applied automatically (the master switch must be on too)"
                                                               : "OFF - an apply is operator-initiated again") + ".",
        Metadata = JsonSerializer.Serialize(new { enabled, previous })
    };
}
