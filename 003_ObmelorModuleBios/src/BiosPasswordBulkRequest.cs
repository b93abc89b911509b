namespace Obmelor.Module.Bios;

/// <summary>
/// A bulk set/change across many agents (`POST api/bios/password`).
/// </summary>
/// <param name="AgentIds">The agents the change is queued for.</param>
/// <param name="Mode">Set (or change) the password, or Remove it.</param>
/// <param name="NewCredentialId">The new password as a Secret credential's id (Set only).</param>
/// <param name="CurrentCredentialId">The CURRENT password as a Secret credential's id, or none.</param>
/// <param name="CurrentIsNone">True when there is no current password (the escrowed one is ignored).</param>
public sealed record BiosPasswordBulkRequest(
    IReadOnlyList<Guid> AgentIds,
    BiosPasswordMode Mode,
    Guid? NewCredentialId,
    Guid? CurrentCredentialId = null,
    bool CurrentIsNone = false);
