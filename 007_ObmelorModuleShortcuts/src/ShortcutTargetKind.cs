using System.Text.Json.Serialization;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// What an assignment applies its policy to. Stored and sent by name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutTargetKind>))]
public enum ShortcutTargetKind
{
    Agent = 0,
    Collection = 1,
    Tag = 2,
}
