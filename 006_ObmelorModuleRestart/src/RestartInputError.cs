namespace Obmelor.Module.Restart;

/// <summary>
/// Deliberately a closed set of codes rather than prose: the console translates these per locale,
/// so a server-localized sentence would break for other languages. Endpoint and page must agree on values.
/// </summary>
public enum RestartInputError
{
    NameRequired,
    NameTooLong,
    DescriptionTooLong,

    /// <summary>0..120; 0 means restart the instant the actions are processed.</summary>
    DeadlineOutOfRange,

    /// <summary>0..15.</summary>
    FinalNoticeOutOfRange,

    /// <summary>A negative or >= DeadlineMinutes ladder step.</summary>
    CountdownInvalid,

    /// <summary>A countdown step or the final notice at least as long as the deadline.</summary>
    CountdownLongerThanDeadline,

    /// <summary>The snooze duration is outside its allowed range.</summary>
    SnoozeOutOfRange,

    /// <summary>
    /// The snooze must stay shorter than the deadline, or a snooze could push the restart past it.
    /// </summary>
    SnoozeLongerThanDeadline,
    /// <summary>
    /// Codes are matched by value between endpoint and page, so append new ones instead of
    /// reordering.
    /// </summary>
    ValueOutOfRange,
    InvalidValue,

    WindowInvalid,
    TooManyWindows,
    TargetTooLong,
    TooManyAssignments,
    LeaseOutOfRange,
    UptimeOutOfRange,

    ScheduleInvalid,
    /// <summary>
    /// Kept apart from ScheduleInvalid so the console can tell a well-formed but too frequent
    /// schedule from a malformed one.
    /// </summary>
    ScheduleTooFrequent,
}
