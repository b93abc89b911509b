using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Shortcuts;

// The audit event types the module's administration writes, with their label keys.
public sealed class ShortcutsAuditEvents : IModuleAuditEventTypes
{
    /// <summary>A shortcut policy was created, edited or deleted.</summary>
    public const string PolicyChanged = "shortcuts.policy-changed";

    /// <summary>A policy item was added, edited or removed.</summary>
    public const string ItemChanged = "shortcuts.item-changed";

    /// <summary>An icon file was uploaded.</summary>
    public const string IconUploaded = "shortcuts.icon-uploaded";

    /// <summary>A targeting row was added or removed.</summary>
    public const string AssignmentChanged = "shortcuts.assignment-changed";

    /// <summary>Enforcement was turned on or off.</summary>
    public const string EnforcementToggled = "shortcuts.enforcement-toggled";

    /// <summary>An administrator asked for one Agent's live status.</summary>
    public const string StatusRequested = "shortcuts.status-requested";

    /// <summary>
    /// This id is the same module id that the service checks for blocking and uses as the message
    /// target.
    /// </summary>
    public string ModuleId => "shortcuts";

    /// <summary>
    /// Each event type is paired with the label key its audit row is shown under; any new constant
    /// needs an entry here to get a label.
    /// </summary>
    public IReadOnlyList<ModuleAuditEventType> EventTypes { get; } =
    [
        new(PolicyChanged, "Shortcuts.Audit.PolicyChanged"),
        new(ItemChanged, "Shortcuts.Audit.ItemChanged"),
        new(IconUploaded, "Shortcuts.Audit.IconUploaded"),
        new(AssignmentChanged, "Shortcuts.Audit.AssignmentChanged"),
        new(EnforcementToggled, "Shortcuts.Audit.EnforcementToggled"),
        new(StatusRequested, "Shortcuts.Audit.StatusRequested"),
    ];
}
