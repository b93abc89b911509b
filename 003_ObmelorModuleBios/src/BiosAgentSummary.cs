namespace Obmelor.Module.Bios;

/// <summary>One agent's last BIOS report without its settings: a row of <c>Mod_bios_AgentState</c>.</summary>
public sealed record BiosAgentSummary(
    Guid AgentId,
    BiosReportStatus Status,
    string? Vendor,
    string? Manufacturer,
    string? Model,
    string? BiosVersion,
    string? Reason,
    DateTime CollectedAt);

/// <summary>How many agents last reported each status.</summary>
public sealed record BiosFleetSummary(int Supported, int NotSupported, int Error);
