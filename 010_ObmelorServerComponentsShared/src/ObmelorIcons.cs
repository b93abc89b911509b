namespace Obmelor.Server.Components.Shared;

/// <summary>
/// Icon markup for the UI.
/// </summary>
public static class ObmelorIcons
{
    /// <summary>
    /// Blank icon of the usual size; the icon art is not part of the project, so every action shows it.
    /// </summary>
    private const string Placeholder =
        "<svg class=\"obmelor-icon\" width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"></svg>";

    /// <summary>Raw SVG markup of the icon for an <see cref="ActionButtonType"/>.</summary>
    public static string ForAction(ActionButtonType type) => Placeholder;
}
