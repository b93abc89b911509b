/*
 * Read-only MCP tool that takes an agentId and returns, serialized as it is, what
 * IPowerPolicyResolver.ResolveAsync gives for that agent. It asks for no confirmation, so its
 * confirmation value is null.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

public sealed class PowerEffectivePolicyTool : IModuleMcpTool
{
    public string Name => "power_effective_policy";

    public string Description =>
        "Returns an agent's effective power policy: the FIRST matching assignment's " +
        "policy, whole, with the assignment that decided it (target kind, target key, " +
        "priority). Policy null = no assignment matches, so Obmelor writes nothing and " +
        "the machine keeps its own power configuration.";

    public string RequiredPermission => "power.view";
    public bool IsDestructive => false;
    public JsonElement InputSchema { get; } = PowerMcp.Schema(PowerMcp.AgentOnlySchema);

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// A non-GUID agentId throws ModuleMcpToolException, so the resolver is never called. This is
    /// the same resolution PowerEnforcement uses to decide what to send.
    /// </summary>
    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
        => await context.Services.GetRequiredService<IPowerPolicyResolver>()
            .ResolveAsync(PowerMcp.AgentId(context), ct);
}
