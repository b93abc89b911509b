using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Restart;

/// <summary>
/// The restart module's audit event types (FileVault design 0.2 decision 19): configuration
/// changes and escrow events in the unified audit log. The membership computers report,
/// NoPendingRestart included, lands in restart_membership, not here: that is high-volume
/// operational truth, not security administration.
/// </summary>
public sealed class RestartAuditEvents : IModuleAuditEventTypes
{
  /// <summary>A policy was created, updated or deleted.</summary>
  public const string PolicyChanged = "restart.policy-changed";

  /// <summary>An assignment was created, deleted or reordered.</summary>
  public const string AssignmentChanged = "restart.assignment-changed";

  /// <summary>The kill switch or the lease was changed.</summary>
  public const string SettingsChanged = "restart.settings-changed";

  /// <summary>A FileVault key was stored or rotated (value redacted).</summary>
  public const string FileVaultKeySent = "restart.filevault-key-sent";

  /// <summary>An admin requested a rotation the computer has not done yet.</summary>
  public const string FileVaultKeyRotationRequested = "restart.filevault-key-rotation-requested";

  /// <summary>BitLocker protection was suspended (value redacted).</summary>
  public const string BitlockerSuspended = "restart.bitlocker-suspended";

  /// <summary>The restart module's id.</summary>
  public string ModuleId => "restart";

  /// <summary>The restart module's event-type catalogue.</summary>
  public IReadOnlyList<ModuleAuditEventType> EventTypes { get; } =
  [
    new(PolicyChanged, "Restart.Audit.PolicyChanged"),
    new(AssignmentChanged, "Restart.Audit.AssignmentChanged"),
    new(SettingsChanged, "Restart.Audit.SettingsChanged"),
    new(FileVaultKeySent, "Restart.Audit.FileVaultKeySent"),
    new(FileVaultKeyRotationRequested, "Restart.Audit.FileVaultKeyRotationRequested"),
    new(BitlockerSuspended, "Restart.Audit.BitlockerSuspended"),
  ];
}
