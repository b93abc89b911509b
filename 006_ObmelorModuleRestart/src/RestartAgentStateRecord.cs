using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>Latest reported restart state for one agent.</summary>
/// <param name="AgentId">Agent id.</param>
/// <param name="State">The reported state.</param>
/// <param name="Pending">True when a restart is pending.</param>
/// <param name="PendingSince">When the pending restart arose (agent clock), if reported.</param>
/// <param name="Reasons">The reasons contributing to the pending restart.</param>
/// <param name="RestartAt">Computed restart execution time, if scheduled.</param>
/// <param name="SnoozesUsed">Snoozes already used for this pending restart.</param>
/// <param name="PolicyId">The applied policy's id, if applied.</param>
/// <param name="AppliedRevision">The applied policy's revision, if applied.</param>
/// <param name="LeaseUntil">Stored-action lease deadline, if set.</param>
/// <param name="ReportedAt">Server time of this agent's latest report.</param>
/// <param name="Detail">Agent detail string.</param>
/// <param name="LastBootTime">The host's observed last boot time, if reported (agent clock).</param>
/// <param name="PrebootProtector">Condensation of the reported pre-boot protector result.</param>
/// <param name="Held">True when this server instance holds the pending restart; false when it does not.</param>
/// <param name="HeldBy">The other server instance holding the pending restart, when not this one.</param>
/// <param name="UnlockSentAt">Server time an unlock was sent, if any.</param>
/// <param name="NextScheduledRestart">When the applied policy's next scheduled restart falls.</param>
/// <param name="MissedScheduledAt">When the host's last scheduled restart was missed, if any.</param>
public sealed record RestartAgentStateRecord(
    Guid AgentId,
    RestartState State,
    bool Pending,
    DateTimeOffset? PendingSince,
    IReadOnlyList<string> Reasons,
    DateTimeOffset? RestartAt,
    int SnoozesUsed,
    long? PolicyId,
    int? AppliedRevision,
    DateTimeOffset? LeaseUntil,
    DateTimeOffset ReportedAt,
    string Detail,
    DateTimeOffset? LastBootTime,
    PrebootProtector PrebootProtector,
    bool? Held = null,
    string? HeldBy = null,
    DateTimeOffset? UnlockSentAt = null,
    DateTimeOffset? NextScheduledRestart = null,
    DateTimeOffset? MissedScheduledAt = null)
{
    /// <summary>True when another server instance holds the pending restart (show a banner).</summary>
    public bool HeldByAnotherServer => Held == false && HeldBy is not null;

    /// <summary>True once the agent has acknowledged a policy; only an ack writes <see cref="Held"/>.</summary>
    public bool AckReceived => Held is not null;
}

/// <summary>One restart event in an agent's narrative timeline.</summary>
/// <param name="Id">Event id.</param>
/// <param name="OccurredAt">Time the event occurred.</param>
/// <param name="Event">Symbolic event name.</param>
/// <param name="Detail">Free-text detail, if any.</param>
public sealed record RestartAgentEvent(long Id, DateTimeOffset OccurredAt, string Event, string? Detail);
