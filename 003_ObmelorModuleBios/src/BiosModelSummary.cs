/*
 * Immutable record holding a vendor and model, two counts, BIOS versions and seen times.
 */
namespace Obmelor.Module.Bios;

/// <summary>
/// Generated equality compares BiosVersions by list reference, not by element contents.
/// </summary>
public sealed record BiosModelSummary(
    string Vendor,
    string Model,
    int SettingCount,
    int AgentCount,
    IReadOnlyList<string> BiosVersions,
    DateTime FirstSeen,
    DateTime LastSeen);
