using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

/// <summary>Shared plumbing for the module's MCP tools.</summary>
internal static class PowerMcp
{
    public const string AgentOnlySchema =
        """{"type":"object","properties":{"agentId":{"type":"string","description":"The agent id (GUID)."}},"required":["agentId"]}""";

    /// <summary>
    /// Clone lets the element outlive the parsed document; the document itself is never disposed.
    /// </summary>
    public static JsonElement Schema(string json) => JsonDocument.Parse(json).RootElement.Clone();

    public static Guid AgentId(ModuleMcpToolContext c)
    {
        // A missing or non-GUID value throws a tool error that is shown to the caller.
        if (!Guid.TryParse(c.GetString("agentId"), out var id))
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        return id;
    }

    /// <summary>
    /// The hostname the confirm check must match - the name operators actually
    /// see - rather than the agent id. Null on a bad or unknown id.
    /// </summary>
    public static async Task<string?> HostnameAsync(ModuleMcpToolContext c, CancellationToken ct)
    {
        // Returns null instead of throwing, so a bad id gives no confirmation value rather than an
        // exception.
        if (!Guid.TryParse(c.GetString("agentId"), out var id))
            return null;
        var host = c.Services.GetRequiredService<IModuleHost>();
        // An unknown id returns no agent, so the result is null.
        return (await host.GetAgentsAsync(new[] { id }, ct)).FirstOrDefault()?.Hostname;
    }
}
