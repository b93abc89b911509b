/*
 * One shared JsonSerializerOptions with web defaults, giving camelCase names and case-insensitive
 * reads, which Serialize uses.
 */
using System.Text.Json;

namespace Obmelor.Module.Power;

/// <summary>The module's one JSON configuration.</summary>
public static class PowerJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
