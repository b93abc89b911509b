using System.Text.Json.Serialization;

namespace Obmelor.Module.Restart;

/// <summary>
/// What an assignment applies the policy to.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RestartTargetKind>))]
public enum RestartTargetKind
{
    /// <summary>
    /// Values are fixed explicitly; the converter writes the names to JSON, so renaming a member
    /// changes the wire text.
    /// </summary>
    Agent = 0,
    Collection = 1,
    Tag = 2,
}
