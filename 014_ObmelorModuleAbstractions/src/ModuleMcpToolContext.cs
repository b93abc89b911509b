using System.Text.Json;

namespace Obmelor.Module.Abstractions;

/// <summary>
/// One MCP tool call: its service scope, its arguments and the calling user.
/// </summary>
public sealed class ModuleMcpToolContext
{
    public ModuleMcpToolContext(IServiceProvider services, IReadOnlyDictionary<string, JsonElement> arguments, string username)
    {
        Services = services;
        Arguments = arguments;
        Username = username;
    }

    /// <summary>Services of a scope that lasts for the call.</summary>
    public IServiceProvider Services { get; }

    public IReadOnlyDictionary<string, JsonElement> Arguments { get; }

    public string Username { get; }

    /// <summary>The argument as text: a JSON string's value, any other value's JSON; null when absent or null.</summary>
    public string? GetString(string name)
    {
        if (!Arguments.TryGetValue(name, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => value.GetRawText()
        };
    }

    /// <summary>The argument as a whole number; null when absent or not one.</summary>
    public int? GetInt32(string name)
        => Arguments.TryGetValue(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var number)
            ? number
            : null;
}
