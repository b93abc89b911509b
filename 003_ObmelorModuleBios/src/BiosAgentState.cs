namespace Obmelor.Module.Bios;

/// <summary>
/// The agent card's projection of one machine's BIOS report: status, identity of the firmware,
/// password states and the settings read.
/// </summary>
public sealed record BiosAgentState(
    Guid AgentId,
    BiosReportStatus Status,
    string? Vendor,
    string? Manufacturer,
    string? Model,
    string? BiosVersion,
    string? Reason,
    IReadOnlyList<BiosPasswordReport> Passwords,
    DateTime CollectedAt,
    IReadOnlyList<BiosAgentSetting> Settings);

/// <summary>
/// One BIOS setting as the card shows it: its live value, its allowed values and, where known, its
/// length and numeric bounds, display name and default value.
/// </summary>
public sealed record BiosAgentSetting(
    string Name,
    string Value,
    bool IsRedacted,
    BiosSettingType Type,
    IReadOnlyList<string> PossibleValues,
    bool IsReadOnly,
    bool RequiresPhysicalPresence,
    string? Path = null,
    int? MinLength = null,
    int? MaxLength = null,
    long? LowerBound = null,
    long? UpperBound = null,
    string? DisplayName = null,
    string? DefaultValue = null);
