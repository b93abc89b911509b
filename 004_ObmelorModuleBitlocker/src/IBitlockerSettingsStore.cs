namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The module's single settings row: enforcement on or off, key rotation and its interval in days (1 to 365), and
/// the compliance baseline (a policy id) measured over a collection (a collection key; all agents when null).
/// </summary>
public sealed record BitlockerSettings(
    bool EnforcementEnabled,
    bool RotationEnabled = false,
    int RotationDays = 30,
    string? ComplianceBaselineId = null,
    string? ComplianceCollectionId = null);

/// <summary>Row access for <c>Mod_bitlocker_Settings</c> (Id = 1).</summary>
public interface IBitlockerSettingsStore
{
    Task<BitlockerSettings> GetAsync(CancellationToken ct = default);

    /// <summary>Throws <see cref="ArgumentException"/> for a rotation interval outside 1 to 365 days.</summary>
    Task<BitlockerSettings> SaveAsync(BitlockerSettings settings, string user, CancellationToken ct = default);
}
