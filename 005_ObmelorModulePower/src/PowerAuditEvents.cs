/*
 * Declares the power module's audit event types through IModuleAuditEventTypes, under module id
 * "power": six constant ids, each paired in EventTypes with a "Power.Audit." string.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Power;

/// <summary>The audit event types of the Power policy module.</summary>
public sealed class PowerAuditEvents : IModuleAuditEventTypes
{
    /// <summary>
    /// Each id begins with "power.", matching ModuleId; a new constant is listed only once it also
    /// gets an EventTypes entry.
    /// </summary>
    public const string PolicyChanged = "power.policy-changed";
    public const string AssignmentChanged = "power.assignment-changed";
    public const string EnforcementToggled = "power.enforcement-toggled";
    public const string ApplyRequested = "power.apply-requested";
    public const string ApplyIncomplete = "power.apply-incomplete";
    public const string StatusFailed = "power.status-failed";

    public string ModuleId => "power";

    /// <summary>
    /// The get-only auto-property builds this list once per instance, in the constants' order.
    /// </summary>
    public IReadOnlyList<ModuleAuditEventType> EventTypes { get; } =
    [
        new(PolicyChanged, "Power.Audit.PolicyChanged"),
        new(AssignmentChanged, "Power.Audit.AssignmentChanged"),
        new(EnforcementToggled, "Power.Audit.EnforcementToggled"),
        new(ApplyRequested, "Power.Audit.ApplyRequested"),
        new(ApplyIncomplete, "Power.Audit.ApplyIncomplete"),
        new(StatusFailed, "Power.Audit.StatusFailed")
    ];
}
