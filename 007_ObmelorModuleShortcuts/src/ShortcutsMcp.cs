using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Shortcuts;

/// <summary>Shared MCP plumbing for the shortcuts tools.</summary>
internal static class ShortcutsMcp
{
    public const string AgentOnlySchema = "{\"type\":\"object\",\"properties\":{\"agentId\":{\"type\":\"string\",\"description\":\"The agent id (GUID).\"}},\"required\":[\"agentId\"]}";

    public static JsonElement Schema(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>The requested agent - a GUID that exists, or an error the AI client can act on.</summary>
    public static async Task<Guid> AgentAsync(ModuleMcpToolContext c, CancellationToken ct)
    {
        if (!Guid.TryParse(c.GetString("agentId"), out var id))
        {
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        }
        var agents = await c.Services.GetRequiredService<IModuleHost>().GetAgentsAsync([id], ct);
        return agents.Count == 0 ? throw new ModuleMcpToolException("Agent not found.") : id;
    }
}
