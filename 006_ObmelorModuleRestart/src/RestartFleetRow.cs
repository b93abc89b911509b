using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// One agent in the restart fleet list, joined with the host details the module knows about it.
/// </summary>
public sealed record RestartFleetRow(
    Guid AgentId,
    string Hostname,
    string OperatingSystem,
    bool IsOnline,
    RestartState State,
    DateTimeOffset? PendingSince,
    IReadOnlyList<string> Reasons,
    long? PolicyId,
    string? PolicyName,
    string? HeldBy,
    DateTimeOffset? RestartAt,
    int SnoozesUsed,
    DateTimeOffset? LastBootTime,
    string? Detail,
    DateTimeOffset? NextScheduledRestart = null);
