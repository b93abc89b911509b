using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Restart;

/// <summary>Shared MCP plumbing for the restart module's read tools.</summary>
internal static class RestartMcp
{
    public const string AgentOnlySchema = "{\"type\":\"object\",\"properties\":{\"agentId\":{\"type\":\"string\",\"description\":\"The agent id (GUID).\"}},\"required\":[\"agentId\"]}";

    /// <summary>
    /// Clone detaches the element from the parsed document so it can live in a property after the
    /// document is gone.
    /// </summary>
    public static JsonElement Schema(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>The requested agent - a GUID that exists, or an error the AI client can act on.</summary>
    public static async Task<Guid> AgentAsync(ModuleMcpToolContext c, CancellationToken ct)
    {
        // A missing agentId fails TryParse too, so absent and malformed input get the same
        // message.
        if (!Guid.TryParse(c.GetString("agentId"), out var id))
        {
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        }
        var agents = await c.Services.GetRequiredService<IModuleHost>()
            .GetAgentsAsync([id], ct);
        // Existence is checked through the host so the tools report "Agent not found" instead of
        // returning an empty state for an unknown id.
        return agents.Count == 0 ? throw new ModuleMcpToolException("Agent not found.") : id;
    }
}
