namespace Obmelor.Shared.Restart;

/// <summary>
/// The agent's <c>state</c> message: its restart state, the reasons behind a pending restart
/// and the times it knows, in its own clock and offset.
/// </summary>
public sealed record RestartStateReport
{
    public RestartState State { get; init; }

    /// <summary>Why a restart is pending (localized as <c>Inventory.RestartReason.{x}</c>); empty when none is.</summary>
    public IReadOnlyList<string> Reasons { get; init; } = [];

    public string? Detail { get; init; }

    public DateTimeOffset? PendingSince { get; init; }

    public DateTimeOffset? RestartAt { get; init; }

    public int SnoozesUsed { get; init; }

    public DateTimeOffset ReportedAt { get; init; }

    public DateTimeOffset? LastBootTime { get; init; }

    public PrebootProtector PrebootProtector { get; init; }

    public DateTimeOffset? NextScheduledRestart { get; init; }

    public DateTimeOffset? MissedScheduledAt { get; init; }

    /// <summary>True when the agent suspended BitLocker for one restart.</summary>
    public bool Suspended { get; init; }
}
