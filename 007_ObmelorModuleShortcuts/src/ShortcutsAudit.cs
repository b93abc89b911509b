/*
 * Builds one AuditEvent per kind of change in the shortcuts module: settings, policies, items,
 * icons, assignments, reordering and status requests. Each builder is a pure function of its
 * arguments. It sets Username and Success = true and fills EventType, Action and ResourceType.
 * Names and other free text go through OneLine, capped at 200 characters, before they enter a
 * Description. Structured detail is serialized with System.Text.Json into Metadata or into
 * OldValue and NewValue. Create, Update and Delete actions are turned into past-tense words by
 * Past.
 */
using System.Text.Json;
using Obmelor.Audit.Abstractions;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Builders for the shortcuts module's audit events (<see cref="ShortcutsAuditEvents"/>).
/// <see cref="OneLine"/> is shared with the service's log lines.
/// </summary>
internal static class ShortcutsAudit
{
    /// <summary>Turns control characters into spaces (a newline could start a forged log line), trims and clamps the length.</summary>
    internal static string OneLine(string? text, int max)
    {
        // Replacement comes before Trim, so a trailing newline becomes a space and is then trimmed
        // away. For example, "a\r\nb\n" becomes "a  b", and null becomes "".
        string flat = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // The cut is made after trimming, so with max 200 a 250-character name keeps its first 200
        // characters.
        return flat.Length <= max ? flat : flat[..max];
    }

    /// <summary>
    /// A settings change, filed as the enforcement event: at Warning when the kill switch flips,
    /// at Information when only the lease changed.
    /// </summary>
    public static AuditEvent Settings(ShortcutsSettings before, ShortcutsSettings after, string user)
    {
        // The kill switch sets both severity and wording. If the lease changes in the same save,
        // the event is still a Warning and the text names only the new lease.
        bool flipped = before.EnforcementEnabled != after.EnforcementEnabled;
        return new AuditEvent
        {
            Username = user, Success = true, Action = "Update", ResourceType = "ShortcutsSettings",
            EventType = ShortcutsAuditEvents.EnforcementToggled,
            Severity = flipped ? AuditSeverity.Warning : AuditSeverity.Information,
            OldValue = $"EnforcementEnabled={before.EnforcementEnabled}, LeaseDays={before.LeaseDays}",
            NewValue = $"EnforcementEnabled={after.EnforcementEnabled}, LeaseDays={after.LeaseDays}",
            Description = flipped
                ? $"Shortcut enforcement turned {(after.EnforcementEnabled ? "ON" : "OFF")} (lease {after.LeaseDays} days)."
                : $"Shortcut lease changed from {before.LeaseDays} to {after.LeaseDays} days.",
            Metadata = JsonSerializer.Serialize(new { before, after }),
        };
    }

    /// <summary>The policy Create/Update/Delete event; a delete names the assignments that went with it.</summary>
    public static AuditEvent Policy(string action, ShortcutPolicyRecord p, string user, IReadOnlyList<ShortcutAssignment>? cascaded = null) => new()
    {
        Username = user, Success = true, EventType = ShortcutsAuditEvents.PolicyChanged, Action = action,
        ResourceType = "ShortcutPolicy", ResourceId = p.Id.ToString(),
        Description = $"{Past(action)} shortcut policy '{OneLine(p.Name, 200)}' (revision {p.Revision}, {p.Items.Count} items)"
            + (cascaded is { Count: > 0 } ? $" and its {cascaded.Count} assignments." : "."),
        Metadata = JsonSerializer.Serialize(new { p.Id, p.Name, p.Enabled, p.Revision, cascaded = cascaded?.Select(a => a.Id) }),
    };

    /// <summary>An item Create/Update/Delete event, with the item before and after.</summary>
    public static AuditEvent Item(string action, ShortcutPolicyRecord p, ShortcutItemRecord? before, ShortcutItemRecord? after, string user) => new()
    {
        Username = user, Success = true, EventType = ShortcutsAuditEvents.ItemChanged, Action = action,
        ResourceType = "ShortcutItem", ResourceId = (after ?? before)?.Id.ToString(),
        Description = $"{Past(action)} shortcut '{OneLine((after ?? before)?.Name, 200)}' in policy '{OneLine(p.Name, 200)}'.",
        OldValue = before is null ? null : JsonSerializer.Serialize(before),
        NewValue = after is null ? null : JsonSerializer.Serialize(after),
    };

    /// <summary>
    /// The content hash is the ResourceId, so every upload of the same bytes is filed under one
    /// resource. The format enum is stored in Metadata by name rather than by number.
    /// </summary>
    public static AuditEvent Icon(ShortcutIconInfo info, string fileName, string user) => new()
    {
        Username = user, Success = true, EventType = ShortcutsAuditEvents.IconUploaded, Action = "Create",
        ResourceType = "ShortcutIcon", ResourceId = info.Sha256,
        Description = $"Uploaded shortcut icon '{OneLine(fileName, 200)}' ({info.Format}, {info.SizeBytes} bytes).",
        Metadata = JsonSerializer.Serialize(new { info.Sha256, format = info.Format.ToString(), info.SizeBytes }),
    };

    /// <summary>An assignment Create/Delete; the policy name is null when the policy is gone.</summary>
    public static AuditEvent Assignment(string action, ShortcutAssignment a, string? policyName, string user) => new()
    {
        Username = user, Success = true, EventType = ShortcutsAuditEvents.AssignmentChanged, Action = action,
        ResourceType = "ShortcutAssignment", ResourceId = a.Id.ToString(),
        Description = action == "Create"
            ? $"Assigned shortcut policy '{OneLine(policyName, 200)}' to {a.TargetKind} '{OneLine(a.TargetKey, 200)}' at priority {a.Priority}."
            : $"Removed the assignment of shortcut policy '{OneLine(policyName ?? "#" + a.PolicyId, 200)}' from {a.TargetKind} '{OneLine(a.TargetKey, 200)}' (priority {a.Priority}).",
        Metadata = JsonSerializer.Serialize(new { a.Id, a.PolicyId, policy = policyName, kind = a.TargetKind.ToString(), key = a.TargetKey, a.Priority }),
    };

    /// <summary>
    /// This has no ResourceId because it covers every assignment. The ids appear in the order
    /// given, for example "…first): 7, 3, 9.".
    /// </summary>
    public static AuditEvent Reordered(IReadOnlyList<long> ids, string user) => new()
    {
        Username = user, Success = true, EventType = ShortcutsAuditEvents.AssignmentChanged, Action = "Reorder",
        ResourceType = "ShortcutAssignment",
        Description = "Reordered the shortcut assignments (highest precedence first): " + string.Join(", ", ids) + ".",
        Metadata = JsonSerializer.Serialize(new { order = ids }),
    };

    /// <summary>
    /// The agent id goes both into ResourceId and into the AgentId field, so the event can be found
    /// by agent.
    /// </summary>
    public static AuditEvent StatusRequested(Guid agentId, string user) => new()
    {
        Username = user, Success = true, EventType = ShortcutsAuditEvents.StatusRequested, Action = "RequestStatus",
        ResourceType = "Agent", ResourceId = agentId.ToString(), AgentId = agentId,
        Description = "Asked the agent for its shortcut status.",
    };

    /// <summary>
    /// Actions other than these three pass through unchanged. For example, "Reorder" would read
    /// "Reorder shortcut policy …".
    /// </summary>
    private static string Past(string action) => action switch
    {
        "Create" => "Created",
        "Update" => "Updated",
        "Delete" => "Deleted",
        _ => action,
    };
}
