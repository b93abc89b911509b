using Obmelor.Shared;

namespace Obmelor.Module.Bios;

/// <summary>
/// Identifies a device for BIOS-password work. AgentId is the dial target;
/// Hostname is the human label.
/// </summary>
public sealed record BiosPasswordTarget(Guid AgentId, string Hostname);

/// <summary>
/// Request body for a BIOS password change.
/// </summary>
public sealed record BiosPasswordChangeRequest(
    BiosPasswordMode Mode,
    Guid? NewCredentialId,
    Guid? CurrentCredentialId = null,
    bool CurrentIsNone = false)
{
    /// <summary>
    /// Passes every field through in declaration order; CurrentIsNone and a null
    /// CurrentCredentialId both default, so callers omitting the current password send neither.
    /// </summary>
    public BiosPasswordChange ToChange() =>
        new(Mode, NewCredentialId, CurrentCredentialId, CurrentIsNone);
}
