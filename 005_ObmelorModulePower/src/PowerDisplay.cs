using System;
using System.Globalization;
using System.Linq;

namespace Obmelor.Module.Power;

/// <summary>
/// How a current value is shown as the operator will type it, and how what they typed is put back.
/// Every page that shows or takes a minute value goes through this.
/// </summary>
/// <remarks>
/// The agent reports and the wire carries <b>seconds</b>; the catalog and the operator both speak in
/// <b>minutes</b> for a timeout. The two change places here and nowhere else.
/// </remarks>
public static class PowerDisplay
{
    /// <summary>A setting with no current value.</summary>
    public const string UnmanagedKey = "Power.Value.Unmanaged";

    /// <summary>Zero on a timeout, which means never.</summary>
    public const string NeverKey = "Power.Value.Never";

    /// <summary>A timed value, as received (seconds) and as shown (minutes).</summary>
    public const string MinutesKey = "Power.Value.Minutes";

    /// <summary>A percentage.</summary>
    public const string PercentKey = "Power.Value.Percent";

    /// <summary>An integer the catalog does not name.</summary>
    public const string UnknownChoiceKey = "Power.Value.UnknownChoice";

    /// <summary>
    /// Wire values are seconds and operators type minutes; with this factor, 90 seconds shows as 1
    /// minute and 1 minute goes back as 60 seconds.
    /// </summary>
    private const int SecondsPerMinute = 60;

    /// <summary>Seconds -> whole minutes, rounded down; <c>null</c> stays <c>null</c> (no value, not zero).</summary>
    public static int? ToMinutes(int? seconds) => seconds / SecondsPerMinute;

    /// <summary>Minutes -> seconds, the inverse <see cref="ToMinutes"/> rounds off; <c>null</c> stays <c>null</c>.</summary>
    public static int? ToSeconds(int? minutes) => minutes * SecondsPerMinute;

    /// <summary>
    /// The value as the field shows it: converted into the unit the operator is working in, or empty where
    /// there is nothing to show (which is exactly what clears a value back to Unmanaged on the next save).
    /// </summary>
    public static string ToInput(PowerSetting setting, int? value) =>
        (setting.Kind == PowerSettingKind.Minutes ? ToMinutes(value) : value)?
            .ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// What the field held, converted back into wire units and put inside the catalog's bounds.
    /// Empty or unreadable is <c>null</c> - to be Unmanaged - never zero, which is a deliberate, different
    /// value and is distinguishable from not answering the question at all.
    /// </summary>
    public static int? FromInput(PowerSetting setting, string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? PowerPolicyRules.Clamp(setting, setting.Kind == PowerSettingKind.Minutes ? ToSeconds(number) : number)
            : null;

    /// <summary>A current value as words.</summary>
    /// <param name="setting">The setting the value belongs to.</param>
    /// <param name="value">The value in wire units - or no value at all.</param>
    /// <param name="localize">How the host turns a key into its words.</param>
    public static string Format(PowerSetting setting, int? value, Func<string, string> localize)
    {
        // A null value means the setting is unmanaged, which is different from a zero, so it is
        // checked before any other case.
        if (value is null)
        {
            return localize(UnmanagedKey);
        }

        // On a timeout, zero means never rather than "0 minutes", so this check has to come before
        // the minutes formatting below.
        if (value == 0 && setting.Kind == PowerSettingKind.Minutes)
        {
            return localize(NeverKey);
        }

        // Minute values are stored in seconds and shown rounded down, so 150 seconds reads as 2
        // minutes.
        if (setting.Kind == PowerSettingKind.Minutes)
        {
            // The null-forgiving operator is sound here because value was already checked for null
            // above.
            return Fill(localize(MinutesKey), ToMinutes(value)!.Value);
        }

        // From here on, only percentages and choices remain, and both are shown without any unit
        // conversion.
        int number = value.Value;

        // Percentages are shown exactly as stored, with no scaling.
        if (setting.Kind == PowerSettingKind.Percent)
        {
            return Fill(localize(PercentKey), number);
        }

        // First match wins. An integer the catalog does not name reads as unknown rather than blank.
        PowerChoice? known = setting.Choices?.FirstOrDefault(c => c.Value == number);
        // With no Choices list, or no choice matching the value, the label falls back to unknown
        // rather than showing a blank or a raw number.
        return known is not null ? localize(known.LabelKey) : localize(UnknownChoiceKey);
    }

    /// <summary>
    /// The resource key of the unit shown beside the field, <c>null</c> where a number has no unit at all.
    /// </summary>
    public static string? UnitKey(PowerSetting setting) => setting.Kind switch
    {
        PowerSettingKind.Minutes => "Power.Unit.Minutes",
        PowerSettingKind.Percent => "Power.Unit.Percent",
        _ => null
    };

    /// <summary>The range the input is constrained to, in the unit it is shown in (minutes, not seconds).</summary>
    public static (int Min, int Max) InputBounds(PowerSetting setting) =>
        setting.Kind == PowerSettingKind.Minutes
            ? (ToMinutes(setting.Min)!.Value, ToMinutes(setting.Max)!.Value)
            : (setting.Min, setting.Max);

    /// <summary>
    /// The template is formatted in the current culture, so the number is grouped the way the
    /// operator's locale writes numbers.
    /// </summary>
    static string Fill(string template, int value)
    {
        // A translation without the placeholder still shows the value rather than dropping it.
        return template.Contains("{0}", StringComparison.Ordinal)
            ? string.Format(CultureInfo.CurrentCulture, template, value)
            : template + " " + value;
    }
}
