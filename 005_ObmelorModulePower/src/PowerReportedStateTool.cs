/*
 * Read-only MCP tool that shows one agent's last power report beside its current policy. It loads
 * the stored report and resolves the effective policy separately, then PowerReportedView.Build
 * pairs them per setting.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

public sealed class PowerReportedStateTool : IModuleMcpTool
{
    public string Name => "power_reported_state";

    public string Description =>
        "Returns what an agent last reported about its power configuration beside what " +
        "its policy wants, per setting, with the drift state recomputed against the " +
        "CURRENT policy (NotReported, NotReportedSince, InSync, Drift, NotCapable, " +
        "PolicyManaged, Failed, Unmanaged). Null on either side means unmanaged / no " +
        "value stored on the machine - never 0, which is the real value Never. " +
        "HasBattery false means the On battery side is neither written nor compared.";

    public string RequiredPermission => "power.view";
    public bool IsDestructive => false;
    public JsonElement InputSchema { get; } = PowerMcp.Schema(PowerMcp.AgentOnlySchema);

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var id = PowerMcp.AgentId(context);
        // GetAsync may give null for an agent with no stored report. That null is passed on to
        // Build, whose parameter accepts it, rather than treated as an error.
        var reported = await context.Services.GetRequiredService<IPowerReportedStateStore>().GetAsync(id, ct);
        var effective = await context.Services.GetRequiredService<IPowerPolicyResolver>().ResolveAsync(id, ct);
        // Drift is recomputed here against the freshly resolved policy, not read from a stored
        // rollup, so a changed assignment shows at once.
        return PowerReportedView.Build(id, reported, effective);
    }
}
