namespace Obmelor.Server.Services;

/// <summary>
/// Localized UI text by key. An unknown key is returned as itself.
/// </summary>
public interface ILocalizationService
{
    /// <summary>The text for <paramref name="key"/>.</summary>
    string this[string key] { get; }

    /// <summary>The text for <paramref name="key"/> with <paramref name="args"/> filled into its placeholders.</summary>
    string Get(string key, params object?[] args);
}
