using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obmelor.Shared.Restart;

/// <summary>
/// The serializer options the restart messages travel with, on both sides.
/// </summary>
public static class RestartWire
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; enums travel as names.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The <c>policy</c> payload; an unmanaged agent gets <c>null</c>.</summary>
    public static string PolicyJson(RestartPolicy? policy) => JsonSerializer.Serialize(policy, Json);
}
