/*
 * Declares the Bitlocker module's audit event type identifiers as string constants and publishes
 * each one to the host through the IModuleAuditEventTypes contract, paired with a dotted resource
 * key. Other module code can use the constants when it writes audit entries. The EventTypes list
 * tells the host which types belong to the "bitlocker" module id.
 */
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

public sealed class BitlockerAuditEvents : IModuleAuditEventTypes
{
    /// <summary>
    /// Every identifier starts with the bitlocker. prefix. A constant added here also needs its own
    /// entry in EventTypes, or it is left out of the published list.
    /// </summary>
    public const string KeyEscrowed = "bitlocker.key-escrowed";
    public const string KeyRevealed = "bitlocker.key-revealed";
    public const string KeyRevealFailed = "bitlocker.key-reveal-failed";
    public const string PolicyChanged = "bitlocker.policy-changed";
    public const string AssignmentChanged = "bitlocker.assignment-changed";
    public const string OverrideChanged = "bitlocker.override-changed";
    public const string EnforcementApplied = "bitlocker.enforcement-applied";
    public const string EnforcementFailed = "bitlocker.enforcement-failed";
    public const string DecryptSent = "bitlocker.decrypt-sent";
    public const string EnforcementToggled = "bitlocker.enforcement-toggled";
    public const string KeyRotated = "bitlocker.key-rotated";
    public const string KeyRotationFailed = "bitlocker.key-rotation-failed";
    public const string ComplianceBaselineChanged = "bitlocker.compliance-baseline-changed";
    public const string KeyRotationRequested = "bitlocker.key-rotation-requested";
    public const string PinChanged = "bitlocker.pin-changed";
    public const string PinRevealed = "bitlocker.pin-revealed";
    public const string PinPushed = "bitlocker.pin-pushed";
    public const string ProtectAndManage = "bitlocker.protect-and-manage";
    public const string EncryptAndManage = "bitlocker.encrypt-and-manage";

    /// <summary>
    /// This is the same value as BitlockerModule.ModuleId, but the two are separate literals, so
    /// renaming the module means changing both.
    /// </summary>
    public string ModuleId => "bitlocker";

    /// <summary>
    /// The list is built once per instance by this get-only initialiser and is not rebuilt on each
    /// read. BitlockerModule registers the class as a singleton. It holds 19 entries, one for each
    /// constant above, in the same order, and each pairs an identifier with a key of the form
    /// Bitlocker.Audit.Name.
    /// </summary>
    public IReadOnlyList<ModuleAuditEventType> EventTypes { get; } =
    [
        new ModuleAuditEventType(KeyEscrowed, "Bitlocker.Audit.KeyEscrowed"),
        new ModuleAuditEventType(KeyRevealed, "Bitlocker.Audit.KeyRevealed"),
        new ModuleAuditEventType(KeyRevealFailed, "Bitlocker.Audit.KeyRevealFailed"),
        new ModuleAuditEventType(PolicyChanged, "Bitlocker.Audit.PolicyChanged"),
        new ModuleAuditEventType(AssignmentChanged, "Bitlocker.Audit.AssignmentChanged"),
        new ModuleAuditEventType(OverrideChanged, "Bitlocker.Audit.OverrideChanged"),
        new ModuleAuditEventType(EnforcementApplied, "Bitlocker.Audit.EnforcementApplied"),
        new ModuleAuditEventType(EnforcementFailed, "Bitlocker.Audit.EnforcementFailed"),
        new ModuleAuditEventType(DecryptSent, "Bitlocker.Audit.DecryptSent"),
        new ModuleAuditEventType(EnforcementToggled, "Bitlocker.Audit.EnforcementToggled"),
        new ModuleAuditEventType(KeyRotated, "Bitlocker.Audit.KeyRotated"),
        new ModuleAuditEventType(KeyRotationFailed, "Bitlocker.Audit.KeyRotationFailed"),
        new ModuleAuditEventType(ComplianceBaselineChanged, "Bitlocker.Audit.ComplianceBaselineChanged"),
        new ModuleAuditEventType(KeyRotationRequested, "Bitlocker.Audit.KeyRotationRequested"),
        new ModuleAuditEventType(PinChanged, "Bitlocker.Audit.PinChanged"),
        new ModuleAuditEventType(PinRevealed, "Bitlocker.Audit.PinRevealed"),
        new ModuleAuditEventType(PinPushed, "Bitlocker.Audit.PinPushed"),
        new ModuleAuditEventType(ProtectAndManage, "Bitlocker.Audit.ProtectAndManage"),
        new ModuleAuditEventType(EncryptAndManage, "Bitlocker.Audit.EncryptAndManage"),
    ];
}
