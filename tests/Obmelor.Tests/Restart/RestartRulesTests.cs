/*
 * Calls the restart policy validation, schedule and display helpers directly, without a server.
 * One valid request is copied with a single property changed per case, and Check must report the
 * error of the rule that case breaks, or null. Schedule checks, countdown parsing, cron expansion
 * and the time and day-mask formatters are each checked against fixed inputs.
 */
using Obmelor.Module.Restart;
using Obmelor.Server.Scheduling;
using Obmelor.Shared.Restart;

namespace Obmelor.Tests.Restart;

/// <summary>The restart policy rules, the cron expansion and the display parsing.</summary>
public class RestartRulesTests
{
    private static readonly ModuleCron Cron = new();

    /// <summary>
    /// Covers Monday to Friday (bits 0 to 4) from 02:00 for two hours, and every valid request
    /// below carries it.
    /// </summary>
    private static readonly RestartWindow Weekdays = new() { DayMask = 31, StartMinute = 120, DurationMinutes = 120 };

    public static TheoryData<string, RestartInputError?> Requests => new()
    {
        { "default", null },
        { "blank name", RestartInputError.NameRequired },
        { "long name", RestartInputError.NameTooLong },
        { "undefined mode", RestartInputError.InvalidValue },
        { "deadline 0", RestartInputError.DeadlineOutOfRange },
        { "repeated step", RestartInputError.CountdownInvalid },
        { "step past deadline", RestartInputError.CountdownLongerThanDeadline },
        { "snoozes past deadline", RestartInputError.SnoozeLongerThanDeadline },
        { "jitter 241", RestartInputError.ValueOutOfRange },
        { "window without days", RestartInputError.WindowInvalid },
        { "21 windows", RestartInputError.TooManyWindows },
        { "uptime 0", RestartInputError.UptimeOutOfRange },
    };

    [Theory]
    [MemberData(nameof(Requests))]
    public void Check_RefusesTheFirstBrokenRule(string change, RestartInputError? expected)
    {
        // The 2-hour deadline sets the limits at 120 minutes, so a countdown step of 121 minutes,
        // or 3 snoozes of 60 minutes (180), breaks them. The base request, with one snooze,
        // passes.
        var ok = new RestartPolicyRequest { Name = "Nightly", DeadlineHours = 2, MaxSnoozes = 1, Windows = [Weekdays] };
        var request = change switch
        {
            "blank name" => ok with { Name = "  " },
            "long name" => ok with { Name = new string('n', RestartPolicyRules.MaxNameLength + 1) },
            "undefined mode" => ok with { ServerMode = (ServerMode)9 },
            "deadline 0" => ok with { DeadlineHours = 0 },
            "repeated step" => ok with { CountdownMinutes = [30, 30] },
            "step past deadline" => ok with { CountdownMinutes = [121] },
            "snoozes past deadline" => ok with { MaxSnoozes = 3, SnoozeMinutes = 60 },
            "jitter 241" => ok with { JitterMinutes = 241 },
            "window without days" => ok with { Windows = [Weekdays with { DayMask = 0 }] },
            "21 windows" => ok with { Windows = Enumerable.Repeat(Weekdays, 21).ToList() },
            "uptime 0" => ok with { MaxUptimeDays = 0 },
            _ => ok,
        };
        Assert.Equal(expected, RestartPolicyRules.Check(request)?.Error);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("0 * * * *", null)]
    [InlineData("*/30 * * * *", RestartInputError.ScheduleTooFrequent)]
    [InlineData("not cron", RestartInputError.ScheduleInvalid)]
    public void CheckSchedule_NeedsAValidCron_AtMostHourly(string? cron, RestartInputError? expected)
    {
        // Firing at minute 0 of every hour is accepted, firing every 30 minutes is too frequent,
        // and a null cron means no schedule and passes.
        Assert.Equal(expected, RestartPolicyRules.CheckSchedule(cron, Cron, new DateTime(2026, 3, 4, 12, 0, 0))?.Error);
        // Without a validator a schedule is refused rather than taken unchecked.
        if (cron is not null)
            Assert.Equal(RestartInputError.ScheduleInvalid, RestartPolicyRules.CheckSchedule(cron, null, DateTime.Now)!.Error);
    }

    [Fact]
    public void ParseCountdown_SortsHighestFirst_AndRefusesNonNumbers()
    {
        // Blank entries and spaces are skipped, and the numbers come back highest first, so 5, 30
        // and 10 give 30, 10, 5. A negative or fractional entry makes the whole text invalid.
        Assert.Equal([30, 10, 5], RestartPolicyRules.ParseCountdown("5, 30,,10 "));
        Assert.Null(RestartPolicyRules.ParseCountdown("10, -5"));
        Assert.Null(RestartPolicyRules.ParseCountdown("1.5"));
    }

    [Fact]
    public void Expand_GivesTheWallClockRunsAroundTheLease()
    {
        var now = new DateTimeOffset(2026, 3, 4, 12, 0, 0, TimeSpan.Zero);
        // [Mar 2 12:00, Mar 8 12:00]: the 03:00 runs of Mar 3 to Mar 8.
        var runs = RestartSchedule.Expand(Cron, " 0 3 * * * ", now, now.AddDays(2));
        // The padded expression still parses. One 03:00 run per day in the range gives six runs,
        // and the first falls on the day before now.
        Assert.Equal(new DateTime(2026, 3, 3, 3, 0, 0), runs[0]);
        Assert.Equal(6, runs.Count);
        // An hourly cron over 30 days yields well over 700 runs, so the result stops at
        // MaxOccurrences.
        Assert.Equal(RestartSchedule.MaxOccurrences, RestartSchedule.Expand(Cron, "0 * * * *", now, now.AddDays(30)).Count);
        // Without a cron service, or with a blank expression, the result is an empty list rather
        // than an error.
        Assert.Empty(RestartSchedule.Expand(null, "0 3 * * *", now, now.AddDays(2)));
        Assert.Empty(RestartSchedule.Expand(Cron, " ", now, now.AddDays(2)));
    }

    [Theory]
    [InlineData("05:02", 302)]
    [InlineData("05:02:59", 302)]
    [InlineData("23:59", 1439)]
    [InlineData("24:00", null)]
    [InlineData("5 pm", null)]
    [InlineData(null, null)]
    public void ParseTime_ReadsHoursAndMinutes(string? text, int? minute) => Assert.Equal(minute, RestartDisplay.ParseTime(text));

    [Theory]
    [InlineData(127, "Daily")]
    [InlineData(31, "Mon-Fri")]
    [InlineData(3, "Mon, Tue")]
    [InlineData(69, "Mon, Wed, Sun")]
    [InlineData(96, "Sat, Sun")]
    public void Days_JoinsRunsOfDays(int mask, string text) => Assert.Equal(text, RestartDisplay.Days(mask, k => k["Restart.Day.".Length..]));

    [Fact]
    public void Window_RunsPastMidnight_AndDuration_TakesAnEndBeforeTheStartAsNextDay()
    {
        // 22:00 (1320) plus 240 minutes is 1560, which wraps past midnight to 02:00 (1560 − 1440 =
        // 120).
        Assert.Equal("Mon-Fri 22:00-02:00", RestartDisplay.Window(new RestartWindow { DayMask = 31, StartMinute = 1320, DurationMinutes = 240 }, k => k["Restart.Day.".Length..]));
        // Counts forward from start to end across midnight, so 1320 to 120 is 1440 − 1320 + 120 =
        // 240. An end equal to the start means a full day, 1440.
        Assert.Equal(240, RestartPolicyRules.Duration(1320, 120));
        Assert.Equal(1440, RestartPolicyRules.Duration(120, 120));
    }
}
