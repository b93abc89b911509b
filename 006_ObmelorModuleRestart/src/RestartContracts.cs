/*
 * Request, settings and assignment records for the restart module, all immutable. Settings default
 * to a 14-day lease, the policy request fills most fields with defaults, and assignments tie a
 * policy id to a target kind and key.
 */
using System.Text.Json.Serialization;
using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// Holds only assignment ids, so any ordering lives in each id's position in the list.
/// </summary>
public sealed record RestartReorderRequest(IReadOnlyList<long> AssignmentIds);

/// <summary>Operator-tunable settings.</summary>
public sealed record RestartSettings(bool EnforcementEnabled, int LeaseDays = 14);

/// <summary>
/// The editable policy fields (no Id / timestamps).
/// </summary>
public sealed record RestartPolicyRequest
{
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public bool Enabled { get; init; } = true;
    public int? DeadlineHours { get; init; }
    public int FinalNoticeMinutes { get; init; } = 15;
    /// <summary>
    /// Defaults to 60, 15 and 5 minutes; setting the property replaces the whole list.
    /// </summary>
    public IReadOnlyList<int> CountdownMinutes { get; init; } = [60, 15, 5];
    public int MaxSnoozes { get; init; } = 3;
    public int SnoozeMinutes { get; init; } = 60;
    public bool SkipOnBattery { get; init; } = true;
    /// <summary>
    /// Has no initializer, so it takes the enum's zero value unless set.
    /// </summary>
    public ActiveUserBehaviour ActiveUserBehaviour { get; init; }
    public bool NoUserRestartImmediately { get; init; }
    public ServerMode ServerMode { get; init; } = ServerMode.NotifyOnly;
    public bool RestartOnFileRenameOnly { get; init; }
    public int JitterMinutes { get; init; } = 30;
    public int RemoteSessionDeferMinutes { get; init; } = 60;
    public bool AllowUnattendedPrebootRestart { get; init; }
    public IReadOnlyList<RestartWindow> Windows { get; init; } = [];
    public int? MaxUptimeDays { get; init; }
    /// <summary>
    /// Optional cron schedule the policy's reboot must land within. Null/empty = no schedule and
    /// the policy relies on the deadline alone.
    /// </summary>
    [JsonPropertyName("scheduleCron")]
    public string? ScheduleCron { get; init; }
}

/// <summary>
/// Unlike the request record below, it also carries its own Id and a Priority.
/// </summary>
public sealed record RestartAssignment(long Id, long PolicyId, RestartTargetKind TargetKind, string TargetKey, int Priority);

public sealed record RestartAssignmentRequest(long PolicyId, RestartTargetKind TargetKind, string TargetKey);
