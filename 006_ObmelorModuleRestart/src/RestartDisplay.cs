using System;
using System.Collections.Generic;
using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// Plain (not Razor) text helpers for the restart admin page.
/// </summary>
public static class RestartDisplay
{
    /// <summary>Minute-of-day to <c>HH:mm</c>, e.g. 302 -> "05:02".</summary>
    public static string Time(int minuteOfDay)
        => $"{minuteOfDay / 60 % 24:00}:{minuteOfDay % 60:00}";

    /// <summary>Parses <c>HH:mm</c> back to a minute of day; null for nonsense.</summary>
    public static int? ParseTime(string? text)
    {
        // Both "HH:mm" and "HH:mm:ss" are accepted with the invariant culture; seconds are
        // dropped, so "05:02:59" gives 302.
        if (!TimeOnly.TryParseExact(text ?? "", "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, default, out var t)
            && !TimeOnly.TryParseExact(text ?? "", "HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, default, out t))
        {
            return null;
        }
        return t.Hour * 60 + t.Minute;
    }

    public static readonly string[] DayKeys = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    /// <summary>Day mask to text: "Daily", or runs like "Mon-Fri", "Mon, Wed".</summary>
    public static string Days(int mask, Func<string, string> localize)
    {
        // Only the low seven bits count, bit 0 being Mon, so higher bits never keep a week from
        // reading "Daily".
        if ((mask & 0b1111111) == 0b1111111)
            return localize("Restart.Day.Daily");

        var parts = new List<string>();
        for (int i = 0; i < 7; i++)
        {
            if ((mask & 1 << i) == 0)
                continue;
            int j = i;
            // Extends the run while the following day bits are set; runs never wrap from Sun back
            // to Mon.
            while (j + 1 < 7 && (mask & 1 << (j + 1)) != 0)
                j++;
            string from = localize("Restart.Day." + DayKeys[i]);
            string to = localize("Restart.Day." + DayKeys[j]);
            // Three or more days join with a dash, two adjacent days are listed as "Mon, Tue", and
            // a single day stands alone.
            parts.Add(j - i >= 2 ? from + "-" + to : j == i ? from : from + ", " + to);
            // Skips past the run so its days are not emitted again.
            i = j;
        }
        return string.Join(", ", parts);
    }

    /// <summary>A window to text, e.g. "Mon-Fri 05:00-08:00".</summary>
    public static string Window(RestartWindow w, Func<string, string> localize)
        => $"{Days(w.DayMask, localize)} {Time(w.StartMinute)}-{Time(w.StartMinute + w.DurationMinutes)}";
}
