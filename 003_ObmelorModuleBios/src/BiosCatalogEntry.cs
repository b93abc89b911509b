namespace Obmelor.Module.Bios;

/// <summary>
/// One setting of one (vendor, model) in the fleet-learned catalog: a row of
/// <c>Mod_bios_SettingCatalog</c>.
/// </summary>
public sealed record BiosCatalogEntry(
    string Vendor,
    string Model,
    string Name,
    BiosSettingType Type,
    IReadOnlyList<string> PossibleValues,
    bool IsReadOnly,
    bool RequiresPhysicalPresence,
    string? Path,
    int? MinLength,
    int? MaxLength,
    long? LowerBound,
    long? UpperBound,
    string? LastBiosVersion,
    DateTime FirstSeen,
    DateTime LastSeen,
    string? DisplayName,
    string? DefaultValue);
