namespace Obmelor.Shared.Restart;

/// <summary>
/// The server's <c>policy</c> message: the effective policy of one agent, stamped with its
/// revision and lease, the cron schedule already expanded to wall-clock times.
/// </summary>
public sealed class RestartPolicy
{
    public long PolicyId { get; init; }
    public int Revision { get; init; }
    public string PolicyName { get; init; } = "";
    public bool Enabled { get; init; }
    public bool EnforcementEnabled { get; init; }
    public DateTimeOffset LeaseUntil { get; init; }
    public int? DeadlineHours { get; init; }
    public int FinalNoticeMinutes { get; init; }
    public IReadOnlyList<int> CountdownMinutes { get; init; } = [];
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
    /// <summary>True when the server holds an escrowed key it may hand out for the opt-in.</summary>
    public bool UnattendedUnlockAvailable { get; init; }
    public IReadOnlyList<RestartWindow> Windows { get; init; } = [];
    public int? MaxUptimeDays { get; init; }
    public IReadOnlyList<DateTime> ScheduledRestarts { get; init; } = [];
}
