using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>Shared plumbing for the BitLocker and FileVault MCP tools.</summary>
internal static class BitlockerMcp
{
    /// <summary>
    /// Clone lets the element outlive the parsed document.
    /// </summary>
    public static JsonElement Schema(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>The agentId argument; a missing or non-GUID value is a tool error.</summary>
    public static Guid AgentId(ModuleMcpToolContext c)
    {
        if (!Guid.TryParse(c.GetString("agentId"), out var id))
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        return id;
    }

    /// <summary>
    /// The hostname the confirm check must match. Null on a bad or unknown id.
    /// </summary>
    public static async Task<string?> HostnameAsync(ModuleMcpToolContext c, CancellationToken ct)
    {
        if (!Guid.TryParse(c.GetString("agentId"), out var id))
            return null;
        var host = c.Services.GetRequiredService<IModuleHost>();
        return (await host.GetAgentsAsync(new[] { id }, ct)).FirstOrDefault()?.Hostname;
    }

    /// <summary>The agentId argument, refused unless it names an agent the host knows.</summary>
    public static async Task<Guid> KnownAgentAsync(ModuleMcpToolContext c, CancellationToken ct)
    {
        Guid id = AgentId(c);
        var host = c.Services.GetRequiredService<IModuleHost>();
        if ((await host.GetAgentsAsync(new[] { id }, ct)).Count == 0)
            throw new ModuleMcpToolException("No agent with that id is known.");
        return id;
    }
}
