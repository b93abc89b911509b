using System.Text.Json;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// JSON helpers for the FileVault messages exchanged with the agent.
/// </summary>
internal static class FileVaultPayload
{
    /// <summary>
    /// Web defaults give camelCase names, so anonymous objects like new { username, secret } go out
    /// as "username" and "secret".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Serializes a payload for the agent with the web defaults.</summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// The named property of a JSON object, or null when it is absent, not a string, or the
    /// document is not a JSON object at all.
    /// </summary>
    public static string? Read(string json, string property)
    {
        // Blank input is treated as an empty object, so it yields null rather than an exception.
        try
        {
            using JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // Numbers, nulls and nested values for the property all read as null, the same as a
            // missing property.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(property, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (JsonException)
        {
            // Malformed JSON from the agent is treated as a missing property rather than failing
            // message handling.
            return null;
        }
    }
}
