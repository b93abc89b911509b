namespace Obmelor.Module.Sysmon;

/// <summary>
/// What is known about a configuration when it is added as a revision. A null ExpectedHash is
/// computed from the content.
/// </summary>
public sealed record SysmonRevisionInfo(
    string Name,
    Guid? SourceAgentId,
    string Origin,
    string? SchemaVersion,
    bool? Valid,
    IReadOnlyList<string> ValidationIssues,
    string? ExpectedHash);
