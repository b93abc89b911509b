/*
 * MCP tool that pushes an agent's effective power policy to it at once: the agentId argument is
 * parsed by PowerMcp.AgentId, the IPowerSender from the request's services sends the apply, and
 * the outcome's enum name comes back as the result. Because it is marked destructive, it also
 * gives the agent's hostname as the confirmation value.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

/// <summary>
/// Requires <c>power.manage</c> - creating a policy or switching auto-converge
/// on does not change the MACHINE's power configuration, this does.
/// </summary>
public sealed class PowerApplyTool : IModuleMcpTool
{
    public string Name => "power_apply";

    public string Description =>
        "Sends an agent its effective power policy's managed settings now, and returns " +
        "the outcome (Sent, NotLicensed, EnforcementOff, NotManaged, NothingManaged or " +
        "NotConnected). CHANGES THE MACHINE'S POWER CONFIGURATION - display/sleep " +
        "timeouts, lid and button actions. Nothing is queued: an offline agent is " +
        "NotConnected. 'confirm' must be the agent's hostname exactly as Obmelor shows " +
        "it (not its id).";

    public string RequiredPermission => "power.manage";
    public bool IsDestructive => true;
    public JsonElement InputSchema { get; } = PowerMcp.Schema(PowerMcp.AgentOnlySchema);

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => PowerMcp.HostnameAsync(context, ct);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var id = PowerMcp.AgentId(context);
        // The operator's username goes in as the requester, unlike the "power.autoconverge" marker
        // that PowerEnforcement passes. That is how a manual apply stays distinguishable from a
        // convergence one.
        var outcome = await context.Services.GetRequiredService<IPowerSender>()
            .SendApplyAsync(id, context.Username, ct);
        // An enum name such as "NotConnected" is returned as a string.
        return new { outcome = outcome.ToString() };
    }
}
