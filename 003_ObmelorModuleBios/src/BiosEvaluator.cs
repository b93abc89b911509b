using System.Globalization;

namespace Obmelor.Module.Bios;

/// <summary>
/// Compares what an agent reports against its hardware model's baseline.
/// </summary>
public static class BiosEvaluator
{
    /// <summary>
    /// The baseline a model runs on - the single best match among the enabled baselines for that
    /// vendor whose pattern names the model.
    /// </summary>
    /// <remarks>
    /// The most specific pattern wins: in a fleet where one model already has a dedicated baseline,
    /// an agent on that model measures against it, not against a baseline written for the whole vendor.
    /// </remarks>
    public static BiosBaseline? Match(IEnumerable<BiosBaseline> baselines, string? vendor, string? model)
        => baselines
            .Where(b => b.Enabled
                        && string.Equals(b.Vendor, vendor?.Trim(), StringComparison.OrdinalIgnoreCase)
                        && BiosModelMatch.Matches(b.ModelMatch, model))
            .OrderByDescending(b => BiosModelMatch.Specificity(b.ModelMatch))
            .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    /// <summary>
    /// Compares one agent's reported settings against a baseline, one row per baseline setting,
    /// sorted by name.
    /// </summary>
    /// <remarks>
    /// A setting the agent never reported, or reported only redacted, is
    /// <see cref="BiosSettingState.NotApplicable"/>, not drifted.
    /// </remarks>
    public static IReadOnlyList<BiosSettingEvaluation> Evaluate(BiosBaseline baseline,
        IReadOnlyDictionary<string, BiosCurrentValue> current)
        => baseline.Settings
            .OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .Select(s => current.TryGetValue(s.Key, out var c) && !c.IsRedacted
                ? new BiosSettingEvaluation(s.Key, c.Value, s.Value,
                    SameValue(c.Value, s.Value) ? BiosSettingState.Compliant : BiosSettingState.Drifted)
                : new BiosSettingEvaluation(s.Key, null, s.Value, BiosSettingState.NotApplicable))
            .ToList();

    /// <summary>
    /// Whether a reported value is the desired one.
    ///
    /// Surrounding whitespace is ignored and integers compare as numbers ("5" equals "005").
    /// Everything else compares case-sensitively.
    /// </summary>
    public static bool SameValue(string? current, string desired)
    {
        // A missing value becomes an empty string, which never parses as an integer and so equals
        // only a blank desired value.
        var c = current?.Trim() ?? "";
        var d = desired.Trim();

        // Both sides must parse for a numeric compare; "5" against "five" falls back to ordinal
        // text, and a value outside the long range also compares as text.
        if (long.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cn)
            && long.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dn))
            return cn == dn;

        // "Enabled" and "enabled" differ here, while setting names are matched elsewhere without
        // regard to case when sorted.
        return string.Equals(c, d, StringComparison.Ordinal);
    }

    /// <summary>
    /// How an agent stands against a baseline - the roll-up of its individual settings.
    ///
    /// One drifted setting makes the whole agent drifted.
    /// </summary>
    public static BiosComplianceState Roll(bool windows, BiosReportStatus? status, BiosBaseline? baseline,
        IReadOnlyList<BiosSettingEvaluation> rows)
    => !windows ? BiosComplianceState.NotSupported
        : status is null ? BiosComplianceState.NotReported
        : status == BiosReportStatus.NotSupported ? BiosComplianceState.NotSupported
        : baseline is null ? BiosComplianceState.NoBaseline
        : status == BiosReportStatus.Error ? BiosComplianceState.Unknown
        : rows.Any(r => r.State == BiosSettingState.Drifted) ? BiosComplianceState.Drifted
        : !rows.Any(r => r.State == BiosSettingState.Compliant) ? BiosComplianceState.Unknown
        : BiosComplianceState.Compliant;
}
