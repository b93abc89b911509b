using System.Text.Json;

namespace Obmelor.Shared.Shortcuts;

/// <summary>The JSON form of the shortcuts messages: camelCase names, enums by name.</summary>
public static class ShortcutsWire
{
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
}
