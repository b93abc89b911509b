namespace Obmelor.Module.Sysmon;

/// <summary>
/// The Sysmon state an agent reports: the service and driver it found and the configuration
/// loaded into the driver. Error is set when the state could not be read, which is not drift.
/// </summary>
public sealed record SysmonStatusReport(
    bool Installed,
    string? ServiceName,
    string? ServicePath,
    string? BinaryVersion,
    string? DriverSchemaVersion,
    bool ConfigLoaded,
    string? ConfigHash,
    string? ConfigFile,
    string? InstalledSchema,
    string? Error);

/// <summary>
/// One agent's stored Sysmon status. Report is null for an agent marked unsupported, which
/// never reports.
/// </summary>
public sealed record SysmonAgentStatus(Guid AgentId, bool Unsupported, SysmonStatusReport? Report, DateTime ReceivedAt);
