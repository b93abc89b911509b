using System.Linq;
using System.Text.Json;
using Obmelor.Audit.Abstractions;

namespace Obmelor.Module.Restart;

/// <summary>
/// Builders for the restart module's audit events. <see cref="OneLine"/> is shared with the module's API that puts a supplied
/// name into an audit description.
/// </summary>
internal static class RestartAudit
{
    /// <summary>Turns control characters into spaces (a newline could start a forged log line), trims and clamps the length.</summary>
    internal static string OneLine(string text, int max)
    {
        // A null text becomes an empty line. Every control character, including a tab or carriage
        // return, is mapped to one space before trimming, so "a\r\nb" becomes "a  b".
        string flat = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // The clamp applies after trimming, so the result is at most max characters and never ends
        // in spaces left over from the input's edges.
        return flat.Length <= max ? flat : flat[..max];
    }

    /// <summary>
    /// The policy Create/Update/Delete event. <paramref name="p"/> is the policy as it now exists (for Delete, the policy that was
    /// removed, with the assignments removed along with it in <paramref name="cascaded"/>). On Update, <paramref name="previous"/> is the
    /// policy as it was before the save.
    /// </summary>
    public static AuditEvent Policy(string action, RestartPolicyRecord p, string user, RestartPolicyRecord? previous,
        IReadOnlyList<RestartAssignment>? cascaded = null)
    {
        // Flipping the unattended-prebootauth switch lets an agent restart a machine with its volume still locked.
        // Audit it as a consent change in its own right, not just as a policy field diff.
        bool unattendedFlip = action == "Create" ? p.AllowUnattendedPrebootRestart
            : action == "Update" && previous is not null && previous.AllowUnattendedPrebootRestart != p.AllowUnattendedPrebootRestart;
        // The note is empty unless the switch flipped. A Create with the switch on counts as a
        // flip, so the note reads "turned ON" there too.
        string consentNote = !unattendedFlip ? ""
            : p.AllowUnattendedPrebootRestart ? " Unattended restart of PIN/FileVault machines turned ON."
            : " Unattended restart of PIN/FileVault machines turned OFF.";
        // The event is raised to Warning only on a consent flip. OldValue stays null on Create
        // because there is no previous policy to quote.
        return new AuditEvent
        {
            Username = user, Success = true, EventType = "restart.policy-changed",
            Severity = unattendedFlip ? AuditSeverity.Warning : AuditSeverity.Information,
            Action = action, ResourceType = "RestartPolicy", ResourceId = p.Id.ToString(),
            OldValue = unattendedFlip && previous is not null ? $"AllowUnattendedPrebootRestart={previous.AllowUnattendedPrebootRestart}" : null,
            NewValue = unattendedFlip ? $"AllowUnattendedPrebootRestart={p.AllowUnattendedPrebootRestart}" : null,
            Description = $"{action}d restart policy '{OneLine(p.Name, 200)}' (revision {p.Revision}, {p.Windows.Count} window(s), "
                + $"{(p.DeadlineHours is { } d ? $"deadline {d} h" : "no deadline")}, servers {p.ServerMode}, "
                + (p.Enabled ? "enabled" : "disabled") + ")." + consentNote,
            Metadata = JsonSerializer.Serialize(new
            {
                policy = p with { Description = null }, unattendedFlip,
                cascaded = cascaded?.Select(a => new { a.Id, kind = a.TargetKind.ToString(), key = a.TargetKey, a.Priority })
            })
        };
    }

    /// <summary>An assignment created or deleted (the Reorder shuffle is audited as one event).</summary>
    public static AuditEvent Assignment(string action, RestartAssignment a, string? policyName, string user) => new()
    {
        Username = user, Success = true, EventType = "restart.assignment-changed",
        Action = action, ResourceType = "RestartAssignment", ResourceId = a.Id.ToString(),
        Description = action == "Create"
            ? $"Assigned restart policy '{OneLine(policyName!, 200)}' to {a.TargetKind} '{OneLine(a.TargetKey, 200)}' at priority {a.Priority}."
            : $"Removed the assignment of restart policy '{OneLine(policyName ?? "#" + a.PolicyId, 200)}' from {a.TargetKind} '{OneLine(a.TargetKey, 200)}' (priority {a.Priority}).",
        Metadata = JsonSerializer.Serialize(new { a.Id, a.PolicyId, policy = policyName, kind = a.TargetKind.ToString(), key = a.TargetKey, a.Priority })
    };

    /// <summary>The whole-list reorder of the assignments.</summary>
    public static AuditEvent Reordered(IReadOnlyList<long> ids, string user) => new()
    {
        Username = user, Success = true, EventType = "restart.assignment-changed", Action = "Reorder",
        ResourceType = "RestartAssignment",
        Description = "Reordered the restart assignments (highest precedence first): " + string.Join(", ", ids) + ".",
        Metadata = JsonSerializer.Serialize(new { order = ids })
    };

    /// <summary>A server-level restart setting changed.</summary>
    public static AuditEvent SettingToggled(string setting, string previous, string value, string user, string description) => new()
    {
        EventType = "restart.settings-changed", Severity = AuditSeverity.Warning, Username = user, Success = true,
        Action = "Update", ResourceType = "RestartSettings", ResourceId = setting, OldValue = previous, NewValue = value,
        Description = description, Metadata = JsonSerializer.Serialize(new { setting, from = previous, to = value })
    };
}
