using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Obmelor.Server.Services;

/// <summary>
/// <see cref="ILocalizationService"/> over the flat JSON string tables (key → English text) that
/// the host and each module embed as the resource "Strings.json". The first table to name a key
/// wins; an unknown key is returned as itself.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    public const string ResourceName = "Strings.json";

    private readonly Dictionary<string, string> _strings = new(StringComparer.Ordinal);

    /// <param name="assemblies">The host assembly first, then the module assemblies.</param>
    public LocalizationService(IEnumerable<Assembly> assemblies)
    {
        foreach (var assembly in assemblies)
        {
            using var stream = assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
                continue;
            foreach (var (key, text) in JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [])
                _strings.TryAdd(key, text);
        }
    }

    /// <inheritdoc />
    public string this[string key] => _strings.TryGetValue(key, out var text) ? text : key;

    /// <inheritdoc />
    public string Get(string key, params object?[] args) =>
        args.Length == 0 ? this[key] : string.Format(CultureInfo.CurrentCulture, this[key], args);
}
