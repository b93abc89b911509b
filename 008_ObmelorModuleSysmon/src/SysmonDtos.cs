namespace Obmelor.Module.Sysmon;

/// <summary>A deploy target — a group or a single agent — for the server selector.</summary>
public sealed record SysmonTarget(string Key, string Kind, string Name, int AgentCount);

/// <summary>An agent's binary-version ceiling vs its target's declared binary.</summary>
public sealed record SysmonCeilingAgent(Guid AgentId, string Hostname, string BinaryVersion, string SchemaVersion, bool Connected);

/// <summary>
/// The capability ladder for a target: its ceiling, the agents whose binary is below the
/// declared one, and the in-sync / drift counts.
/// </summary>
public sealed record SysmonCeiling(
    string Target,
    int AgentCount,
    int SysmonAgentCount,
    string Ceiling,
    string? CeilingBinaryVersion,
    bool ManifestExact,
    string? DeclaredSchema,
    IReadOnlyList<SysmonCeilingAgent> BelowDeclared,
    int? InSync,
    int? Drift,
    int DeployTargets);

/// <summary>The Sysmon config revision history for an agent or a group.</summary>
public sealed record SysmonRevisionList(IReadOnlyList<SysmonRevision> Revisions, int? ActiveRevisionId);

/// <summary>One revision resolved for display, with its model and validation result.</summary>
public sealed record SysmonRevisionDetail(SysmonRevision Revision, SysmonConfigModel Model, SysmonValidationResult Validation);

/// <summary>An edit to apply — a batch of intent commands plus the operator's change note.</summary>
public sealed record SysmonEditRequest(
    IReadOnlyList<SysmonEditCommand> Commands,
    string Note,
    string? NewConfigurationName = null);
