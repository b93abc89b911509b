using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;

namespace Obmelor.Module.Restart;

/// <summary>
/// Restart admin input validation (FileVault design 0.2 decision 26). Server-authoritative - the
/// UI limits are friendly-only - and phrased for the end user: no codes, just what to fix.
/// </summary>
/// <remarks>
///  Settings: EnforcementEnabled and LeaseDays, each optional; null leaves that setting as it is.
/// </remarks>
public sealed record RestartSettingsRequest(bool? EnforcementEnabled, int? LeaseDays = null);

/// <summary>
/// A null Detail means no extra text; Message appends it after a colon only when it is non-empty.
/// </summary>
public sealed record RestartInputProblem(RestartInputError Error, string Detail = null);

/// <summary>
/// The restart policy value rules. Ranges match the wire contract and migration 0003's CHECK
/// constraints so a backup file, the API and the database agree.
/// </summary>
public static class RestartPolicyRules
{
  /// <summary>Name length limit.</summary>
  public const int MaxNameLength = 100;

  /// <summary>Description length limit.</summary>
  public const int MaxDescriptionLength = 500;

  /// <summary>'all' or a collection name.</summary>
  public const int MaxTargetKeyLength = 200;

  /// <summary>Most ids in one reorder call.</summary>
  public const int MaxReorderCount = 500;

  /// <summary>Most windows per policy.</summary>
  public const int MaxWindows = 20;

  /// <summary>At most this many countdown check-ins.</summary>
  public const int MaxCountdownSteps = 10;

  /// <summary>Deadline range, whole hours.</summary>
  public const int MinDeadlineHours = 1;

  /// <summary>Deadline range, whole hours.</summary>
  public const int MaxDeadlineHours = 2160;

  /// <summary>Final-notice range, minutes.</summary>
  public const int MinFinalNotice = 1;

  /// <summary>Final-notice range, minutes.</summary>
  public const int MaxFinalNotice = 120;

  /// <summary>Countdown-step range, minutes.</summary>
  public const int MinStep = 1;

  /// <summary>Countdown-step range, minutes.</summary>
  public const int MaxStep = 1440;

  /// <summary>Snooze count range.</summary>
  public const int MaxSnoozeCount = 10;

  /// <summary>Snooze length range, minutes.</summary>
  public const int MinSnoozeMinutes = 5;

  /// <summary>Snooze length range, minutes.</summary>
  public const int MaxSnoozeMinutes = 480;

  /// <summary>Computer jitter, minutes.</summary>
  public const int MaxJitterMinutes = 240;

  /// <summary>Remote-session defer, minutes.</summary>
  public const int MaxRemoteDeferMinutes = 240;

  /// <summary>The switch's lease range, days.</summary>
  public const int MinLeaseDays = 1;

  /// <summary>The switch's lease range, days.</summary>
  public const int MaxLeaseDays = 365;

  /// <summary>The uptime limit range, days.</summary>
  public const int MinUptimeDays = 1;

  /// <summary>The uptime limit range, days.</summary>
  public const int MaxUptimeDays = 365;

  /// <summary>The scheduled time's longest cron text, matching the column.</summary>
  public const int MaxCronLength = 120;

  /// <summary>
  /// Checks the whole record. Windows themselves are checked again when taken from a backup
  /// file because the file could have been edited by hand.
  /// </summary>
  public static RestartInputProblem Check(RestartPolicyRequest r)
  {
    // A null request reports as a missing name, so every later check may read r's members without
    // a null test.
    if (r is null || string.IsNullOrWhiteSpace(r.Name))
      return new(RestartInputError.NameRequired);
    // Lengths are measured after trimming, so surrounding spaces never count against the limit.
    if (r.Name.Trim().Length > MaxNameLength)
      return new(RestartInputError.NameTooLong);
    if ((r.Description?.Trim().Length ?? 0) > MaxDescriptionLength)
      return new(RestartInputError.DescriptionTooLong);
    // Enum.IsDefined rejects numeric values that were cast into the enum but name no member.
    if (!Enum.IsDefined(r.ServerMode) || !Enum.IsDefined(r.ActiveUserBehaviour))
      return new(RestartInputError.InvalidValue);

    // A null deadline means no deadline and skips both this range check and the deadline
    // comparisons below.
    if (r.DeadlineHours is { } hours && (hours < MinDeadlineHours || hours > MaxDeadlineHours))
      return new(RestartInputError.DeadlineOutOfRange);
    // A null final notice matches neither pattern and passes; only a present value is bounded.
    if (r.FinalNoticeMinutes is < MinFinalNotice or > MaxFinalNotice)
      return new(RestartInputError.FinalNoticeOutOfRange);
    // A null countdown list is treated as empty, which passes every countdown check.
    IReadOnlyList<int> step = r.CountdownMinutes ?? [];
    // Duplicate steps are rejected: a ladder of 30,30 fails even though both values are in range.
    if (step.Count > MaxCountdownSteps || step.Distinct().Count() != step.Count ||
        step.Any(s => s is < MinStep or > MaxStep))
      return new(RestartInputError.CountdownInvalid);
    // Deadline is in hours while steps, notice and snooze are in minutes; 2160 hours becomes
    // 129600 minutes, well inside int.
    int? deadlineMinutes = r.DeadlineHours is { } h ? h * 60 : null;
    // Each step and the final notice must fit inside the deadline; with a 1-hour deadline a
    // 90-minute step fails.
    if (deadlineMinutes is { } dm && (step.Any(s => s > dm) || r.FinalNoticeMinutes > dm))
      return new(RestartInputError.CountdownLongerThanDeadline);

    // Null snooze values pass here; the combined check below also skips when either is null, since
    // the product is then null.
    if (r.MaxSnoozes is < 0 or > MaxSnoozeCount || r.SnoozeMinutes is < MinSnoozeMinutes or > MaxSnoozeMinutes)
      return new(RestartInputError.SnoozeOutOfRange);
    // Total snooze time must fit the deadline: 4 snoozes of 60 minutes need a deadline of at least
    // 4 hours.
    if (deadlineMinutes is { } m2 && r.MaxSnoozes * r.SnoozeMinutes > m2)
      return new(RestartInputError.SnoozeLongerThanDeadline);

    // Both jitter and remote defer share one error, so the message lists both ranges.
    if (r.JitterMinutes is < 0 or > MaxJitterMinutes || r.RemoteSessionDeferMinutes is < 0 or > MaxRemoteDeferMinutes)
      return new(RestartInputError.ValueOutOfRange);

    // Windows, unlike the countdown, must be present; a null list is an invalid window, not an
    // empty one.
    if (r.Windows is null || r.Windows.Any(w => !WellFormed(w)))
      return new(RestartInputError.WindowInvalid);
    // Shape is checked before count, so a list with a bad entry reports WindowInvalid even when it
    // is also too long.
    if (r.Windows.Count > MaxWindows)
      return new(RestartInputError.TooManyWindows);
    if (r.MaxUptimeDays is { } days && (days < MinUptimeDays || days > MaxUptimeDays))
      return new(RestartInputError.UptimeOutOfRange);
    // Only the length is checked here; cron syntax and frequency need a validator and are checked
    // in CheckSchedule.
    if ((r.ScheduleCron?.Trim().Length ?? 0) > MaxCronLength)
      return new(RestartInputError.ScheduleInvalid);
    return null;
  }

  /// <summary>
  /// The scheduled time's checks that need the cron validator: well-formed (whatever the picker
  /// built should be, so a failure here is stale data) and no two triggers closer together than
  /// the grace. Null means fine: an absent scheduled time is fine as well, silence opts out.
  /// </summary>
  public static RestartInputProblem CheckSchedule(
    string cron, IModuleCron validator, DateTime now)
  {
    // Blank or whitespace means no scheduled time and is accepted.
    if (string.IsNullOrWhiteSpace(cron))
      return null;
    cron = cron.Trim();
    // Without a validator the schedule is refused rather than accepted unchecked, with a Detail
    // naming the cause.
    if (cron.Length > MaxCronLength || validator is null)
      return new(RestartInputError.ScheduleInvalid, validator is null ? "no cron validator" : null);
    if (!validator.TryValidate(cron, out string why))
      return new(RestartInputError.ScheduleInvalid, why);
    // At most 50 wall-clock firings in the next 62 days are sampled; a too-close pair beyond that
    // range or count goes unseen.
    IReadOnlyList<DateTime> ts =
      validator.WallClockOccurrences(cron, now, now.AddDays(62d), 50);
    // Adjacent firings are compared pairwise, so two triggers closer than
    // RestartPlanner.ScheduledGrace anywhere in the sample fail.
    if (ts.Zip(ts.Skip(1)).Any(p => p.Second - p.First < RestartPlanner.ScheduledGrace))
      return new(RestartInputError.ScheduleTooFrequent);
    return null;
  }

  /// <summary>One window's stored shape.</summary>
  public static bool WellFormed(RestartWindow w) =>
    w is not null
    && w.DayMask is >= 1 and <= 127
    && w.StartMinute is >= 0 and <= 1439
    && w.DurationMinutes is >= MinStep and <= MaxStep;

  /// <summary>
  /// An assignment's fields, independent of whether the target or policy exist; those checks
  /// belong to the service.
  /// </summary>
  public static RestartInputProblem Check(RestartAssignmentRequest r)
  {
    // Existence of the policy and the target is left to the service; only field shape is checked
    // here.
    if (!Enum.IsDefined(r.TargetKind))
      return new(RestartInputError.InvalidValue);
    // A null TargetKey counts as length 0 and passes; the service rejects a blank key before
    // calling this.
    return (r.TargetKey?.Trim().Length ?? 0) > MaxTargetKeyLength
      ? new(RestartInputError.TargetTooLong)
      : null;
  }

  /// <summary>Case-insensitive, the unique index's rule, so the two agree.</summary>
  public static bool SameName(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// A window's length from its start and end: end after start is the span between, end at or
  /// before start runs past midnight, and end equals start is a full day rather than zero.
  /// </summary>
  public static int Duration(int startMinute, int endMinute) =>
    endMinute > startMinute ? endMinute - startMinute : endMinute - startMinute + MaxStep;

  /// <summary>
  /// The comma list as minutes, each entry trimmed, blanks skipped, highest first so ladders
  /// read and stay comparable. Null when any entry is not a whole non-negative number; Check
  /// bounds the values and the step count.
  /// </summary>
  public static IReadOnlyList<int> ParseCountdown(string text)
  {
    // Blank entries are dropped, so "30,,10, " parses as 30 and 10; an empty or null text yields
    // an empty list.
    string[] part = (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var step = new List<int>();
    foreach (string p in part)
    {
      // NumberStyles.None allows digits only, so signs, spaces, decimals and thousands separators
      // all return null.
      if (!int.TryParse(p, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int n))
        return null;
      step.Add(n);
    }
    // Sorted highest first: "5,30,10" becomes 30,10,5. Duplicates survive here and are rejected by
    // Check.
    return step.OrderDescending().ToList();
  }

  /// <summary>The per-computer clamp (FileVault design 0.2 decision 6c).</summary>
  public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

  /// <summary>Maps a problem code to the English message.</summary>
  public static string Message(RestartInputProblem p) => p.Error switch
  {
    RestartInputError.NameRequired => "A policy name is required.",
    RestartInputError.NameTooLong => $"A policy name is at most {MaxNameLength} characters.",
    RestartInputError.DescriptionTooLong => $"A description is at most {MaxDescriptionLength} characters.",
    RestartInputError.DeadlineOutOfRange => $"deadlineHours is {MinDeadlineHours}..{MaxDeadlineHours}, or null for no deadline.",
    RestartInputError.FinalNoticeOutOfRange => $"finalNoticeMinutes is {MinFinalNotice}..{MaxFinalNotice}.",
    RestartInputError.CountdownInvalid => $"countdownMinutes lists at most {MaxCountdownSteps} distinct steps, each {MinStep}..{MaxStep}.",
    RestartInputError.CountdownLongerThanDeadline => $"A countdown step or the final notice is longer than the deadline.",
    RestartInputError.SnoozeOutOfRange => $"maxSnoozes is 0..{MaxSnoozeCount} and snoozeMinutes {MinSnoozeMinutes}..{MaxSnoozeMinutes}.",
    RestartInputError.SnoozeLongerThanDeadline => $"maxSnoozes x snoozeMinutes is longer than the deadline.",
    RestartInputError.ValueOutOfRange => $"jitterMinutes is 0..{MaxJitterMinutes} and remoteSessionDeferMinutes 0..{MaxRemoteDeferMinutes}.",
    RestartInputError.InvalidValue => "An unknown enum value was sent (names only).",
    RestartInputError.WindowInvalid => "Each window needs at least one day (dayMask 1..127), startMinute 0..1439 and durationMinutes 1..1440.",
    RestartInputError.TooManyWindows => $"A policy has at most {MaxWindows} windows.",
    RestartInputError.TargetTooLong => $"A targetKey is at most {MaxTargetKeyLength} characters.",
    RestartInputError.TooManyAssignments => $"assignmentIds lists at most {MaxReorderCount} ids.",
    RestartInputError.LeaseOutOfRange => $"leaseDays is {MinLeaseDays}..{MaxLeaseDays}.",
    RestartInputError.UptimeOutOfRange => $"maxUptimeDays is {MinUptimeDays}..{MaxUptimeDays}, or null for off.",
    RestartInputError.ScheduleInvalid => $"scheduleCron is not a valid cron expression (at most {MaxCronLength} characters)"
        + (p.Detail is { Length: > 0 } d ? ": " + d : ".")
    ,
    RestartInputError.ScheduleTooFrequent => "scheduleCron fires more often than once an hour.",
    _ => "Invalid input.",
  };
}
