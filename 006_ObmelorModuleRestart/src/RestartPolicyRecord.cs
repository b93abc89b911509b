using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// Database-backed shape of a restart policy and every configurable option on it.
/// </summary>
public sealed record RestartPolicyRecord
{
    /// <summary>
    /// Id is not part of the request shape. A caller replacing a policy must supply it separately.
    /// </summary>
    public long Id { get; init; }

    public string Name { get; init; } = "";

    public string? Description { get; init; }

    /// <summary>
    /// A record built without an explicit value is enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Revision starts at 1 for a new record. ToRequest does not copy it, so a request built from
    /// this record carries no revision.
    /// </summary>
    public int Revision { get; init; } = 1;

    public int? DeadlineHours { get; init; }

    public int FinalNoticeMinutes { get; init; }

    /// <summary>
    /// Defaults to an empty list, never null. ToRequest hands over this same list instance, not a
    /// copy.
    /// </summary>
    public IReadOnlyList<int> CountdownMinutes { get; init; } = Array.Empty<int>();

    public int MaxSnoozes { get; init; }

    public int SnoozeMinutes { get; init; }

    public bool SkipOnBattery { get; init; }

    public ActiveUserBehaviour ActiveUserBehaviour { get; init; }

    public bool NoUserRestartImmediately { get; init; }

    public ServerMode ServerMode { get; init; }

    public bool RestartOnFileRenameOnly { get; init; }

    public int JitterMinutes { get; init; }

    public int RemoteSessionDeferMinutes { get; init; }

    public bool AllowUnattendedPrebootRestart { get; init; }

    /// <summary>
    /// The recurring availability windows of the policy, in their stored order.
    /// </summary>
    public IReadOnlyList<RestartWindow> Windows { get; init; } = Array.Empty<RestartWindow>();

    /// <summary>
    /// A max-uptime rule: a number of days after which the PC must restart, or <see langword="null"/> when uptime
    /// is not capped.
    /// </summary>
    public int? MaxUptimeDays { get; init; }

    /// <summary>
    /// An optional recurring cron-style schedule, or <see langword="null"/> when no schedule is configured.
    /// </summary>
    public string? ScheduleCron { get; init; }

    /// <summary>
    /// CreatedBy, CreatedAt, ModifiedBy and ModifiedAt are audit fields that ToRequest leaves out.
    /// A round trip through the request shape does not carry them.
    /// </summary>
    public string CreatedBy { get; init; } = "";

    public DateTime CreatedAt { get; init; }

    public string? ModifiedBy { get; init; }

    public DateTime? ModifiedAt { get; init; }

    /// <summary>
    /// ToRequest does not copy this either, even though it copies AllowUnattendedPrebootRestart.
    /// </summary>
    public string? UnattendedEnabledBy { get; init; }

    /// <summary>Projects this record onto the write shape used to create or replace a policy.</summary>
    public RestartPolicyRequest ToRequest() => new()
    {
        Name = Name,
        Description = Description,
        Enabled = Enabled,
        DeadlineHours = DeadlineHours,
        FinalNoticeMinutes = FinalNoticeMinutes,
        CountdownMinutes = CountdownMinutes,
        MaxSnoozes = MaxSnoozes,
        SnoozeMinutes = SnoozeMinutes,
        SkipOnBattery = SkipOnBattery,
        ActiveUserBehaviour = ActiveUserBehaviour,
        NoUserRestartImmediately = NoUserRestartImmediately,
        ServerMode = ServerMode,
        RestartOnFileRenameOnly = RestartOnFileRenameOnly,
        JitterMinutes = JitterMinutes,
        RemoteSessionDeferMinutes = RemoteSessionDeferMinutes,
        AllowUnattendedPrebootRestart = AllowUnattendedPrebootRestart,
        Windows = Windows,
        MaxUptimeDays = MaxUptimeDays,
        ScheduleCron = ScheduleCron,
    };
}
