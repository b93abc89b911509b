/*
 * Declares the FileVault module's audit vocabulary: five event-type strings, each paired in
 * EventTypes with a display key, plus a resource type name.
 */
using System.Collections.Generic;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// FileVault's audit-event declaration: the event types this module emits and
/// their display keys.
/// </summary>
public sealed class FileVaultAuditEvents : IModuleAuditEventTypes
{
    public const string ResourceType = "FileVaultRecoveryKey";
    public const string KeyEscrowed = "filevault.key-escrowed";
    public const string KeyRevealed = "filevault.key-revealed";
    public const string KeyRevealFailed = "filevault.key-reveal-failed";
    public const string KeyRotationRequested = "filevault.key-rotation-requested";
    public const string KeyRotationFailed = "filevault.key-rotation-failed";

    public string ModuleId => "filevault";

    /// <summary>
    /// Each entry reuses a constant above as its type string, so adding an event type means adding
    /// both a constant and an entry here.
    /// </summary>
    public IReadOnlyList<ModuleAuditEventType> EventTypes { get; } =
    [
        new(KeyEscrowed, "FileVault.Audit.KeyEscrowed"),
        new(KeyRevealed, "FileVault.Audit.KeyRevealed"),
        new(KeyRevealFailed, "FileVault.Audit.KeyRevealFailed"),
        new(KeyRotationRequested, "FileVault.Audit.KeyRotationRequested"),
        new(KeyRotationFailed, "FileVault.Audit.KeyRotationFailed"),
    ];
}
