namespace Obmelor.Module.Bios;

/// <summary>
/// How the pages set a catalogue-derived setting down as readable text. Pure functions, with no Blazor or
/// fleet dependency.
/// </summary>
internal static class BiosDisplay
{
    /// <summary>
    /// Compared against the gap between a setting's and its model's last sighting, not against the
    /// current time.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(30);

    /// <summary>
    /// The values a catalogued setting accepts, as one line: a string's length range, an integer's bounds,
    /// or otherwise the listed values.
    /// </summary>
    public static string Legal(
        BiosSettingType type, IReadOnlyList<string> values, int? minLength, int? maxLength,
        long? lower, long? upper, Func<string, string> localize) => type switch
    {
        BiosSettingType.String when maxLength.HasValue =>
            string.Format(localize("Bios.Legal.Length"), minLength ?? 0, maxLength),
        BiosSettingType.Integer when lower.HasValue || upper.HasValue =>
            (lower?.ToString() ?? "…") + " – " + (upper?.ToString() ?? "…"),
        _ => string.Join(" | ", values),
    };

    /// <summary>
    /// The legal values of a catalogued setting as lines: an enumeration's values each on its own line,
    /// anything else as the single line <see cref="Legal"/> gives, or none.
    /// </summary>
    public static IReadOnlyList<string> LegalLines(
        BiosSettingType type, IReadOnlyList<string> values, int? minLength, int? maxLength,
        long? lower, long? upper, Func<string, string> localize)
    {
        var line = Legal(type, values, minLength, maxLength, lower, upper, localize);

        // Enumerations return their values unjoined, so a long list wraps one value per line
        // instead of in one " | " line.
        if (type == BiosSettingType.Enumeration)
        {
            return values;
        }

        // An empty joined list gives no lines at all rather than one blank line.
        return line.Length == 0 ? [] : [line];
    }

    /// <summary>
    /// The platform's own name for a setting, where it supplies one worth showing. Its absence, or a
    /// reprinting of the setting's own name, is not information.
    /// </summary>
    public static string? Friendly(string name, string? displayName)
    {
        // Comparison is ordinal and after trimming, so "Boot Order " against "Boot Order" is
        // hidden, but a display name differing only in case is still shown.
        if (string.IsNullOrWhiteSpace(displayName) ||
            string.Equals(displayName.Trim(), name, StringComparison.Ordinal))
        {
            return null;
        }

        return displayName.Trim();
    }

    /// <summary>
    /// The key of a counted sentence, by how many the count came to: the "One" form for a count of one.
    /// </summary>
    public static string CountKey(string key, int count) => count == 1 ? key + "One" : key;

    /// <summary>
    /// The Windows CIM namespace a vendor's settings are read from; null for any other vendor.
    /// </summary>
    public static string? Provider(string? vendor) => vendor switch
    {
        "HP" => "root\\HP\\InstrumentedBIOS",
        "Dell" => "root\\dcim\\sysman\\biosattributes",
        "Lenovo" => "root\\wmi Lenovo_BiosSetting",
        _ => null,
    };

    /// <summary>
    /// The group a setting is reported beneath: the first segment of its path. An ungrouped setting is
    /// shown with no heading of its own.
    /// </summary>
    public static string Group(string? path) => path?
            .Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault()
        ?? "";

    /// <summary>
    /// Whether a setting's last sighting trails what the <i>device</i> last said by more than
    /// <see cref="StaleAfter"/>.
    /// </summary>
    public static bool IsStale(DateTime settingLastSeen, DateTime modelLastSeen) =>
        modelLastSeen - settingLastSeen > StaleAfter;
}
