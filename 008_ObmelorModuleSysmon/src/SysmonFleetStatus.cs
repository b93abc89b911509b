/*
 * Immutable records carry per-agent Sysmon state, and a fleet view bundles those rows with a
 * summary of counts plus the active revision and expected hash.
 */
namespace Obmelor.Module.Sysmon;

/// <summary>
/// The last three parameters have defaults, so callers may leave them out.
/// </summary>
public sealed record SysmonAgentRow(
    Guid AgentId,
    string Hostname,
    bool Connected,
    SysmonAgentState State,
    string BinaryVersion,
    string SchemaVersion,
    string ConfigFile,
    string ConfigHash,
    DateTime? LastReportAt,
    int? ExpectedRevisionId = null,
    string? ExpectedHash = null,
    bool Offline = false);

/// <summary>
/// Offline defaults to 0, so calls that pass only the nine other counts still compile.
/// </summary>
public sealed record SysmonFleetSummary(
    int Targeted,
    int InSync,
    int Drift,
    int NoConfig,
    int NotInstalled,
    int Unknown,
    int Unsupported,
    int Error,
    int NotManaged,
    int Offline = 0);

public sealed record SysmonFleetStatus(
    IReadOnlyList<SysmonAgentRow> Agents,
    SysmonFleetSummary Summary,
    int? ActiveRevisionId,
    string? ExpectedHash);
