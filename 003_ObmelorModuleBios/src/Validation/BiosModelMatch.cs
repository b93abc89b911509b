namespace Obmelor.Module.Bios;

/// <summary>
/// How a baseline picks the models it applies to.
///
/// Exact match is case-insensitive on purpose: WMI reports model strings with
/// varying case and spacing between releases. A trailing * turns the match into
/// a prefix.
/// </summary>
public static class BiosModelMatch
{
    public static bool Matches(string match, string model)
    {
        // A blank pattern or a blank model never matches, so an empty ModelMatch cannot govern
        // every machine.
        if (string.IsNullOrWhiteSpace(match) || string.IsNullOrWhiteSpace(model))
            return false;

        // Trimming both sides lets surrounding spaces in reported models still match.
        match = match.Trim();
        model = model.Trim();

        // A lone "*" trims to an empty prefix and so matches every non-blank model.
        return match.EndsWith('*')
            ? model.StartsWith(match[..^1], StringComparison.OrdinalIgnoreCase)
            : string.Equals(match, model, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exact always outranks a prefix, so a machine governed by 'Latitude 5440'
    /// is not nudged to the Latitude 5* one. Among prefixes the longer one wins.
    /// </summary>
    public static int Specificity(string match)
    {
        // For example, "Latitude 5*" scores 10 and "Latitude 54*" scores 11, while "Latitude 5440"
        // scores int.MaxValue.
        match = match.Trim();
        return match.EndsWith('*') ? match.Length - 1 : int.MaxValue;
    }
}
