/*
 * Read-only MCP tool that takes no arguments and returns every power policy and every assignment
 * from IPowerPolicyStore together in one anonymous object.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Power;

public sealed class PowerPoliciesTool : IModuleMcpTool
{
    public string Name => "power_policies";

    public string Description =>
        "Returns every Obmelor power policy (name, description, enabled, who " +
        "created/modified it, and the settings it manages as On battery / Plugged in " +
        "pairs - null means that side is unmanaged and 0 is the real value Never) " +
        "together with its assignments, ordered by priority. LOWER priority wins and the " +
        "FIRST matching assignment decides, firewall-rule style; there is no per-setting " +
        "merging across policies.";

    public string RequiredPermission => "power.view";
    public bool IsDestructive => false;
    public JsonElement InputSchema { get; } = PowerMcp.Schema("""{"type":"object","properties":{}}""");

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => Task.FromResult<string?>(null);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var store = context.Services.GetRequiredService<IPowerPolicyStore>();
        // Assignments are awaited before policies; the two store reads run one after the other,
        // not in parallel.
        var assignments = await store.GetAssignmentsAsync(ct);
        // Assignments are sorted ascending by Priority, so they read in the order matching runs,
        // lowest first. OrderBy is stable, so equal priorities keep the store's order. Policies
        // keep whatever order the store returns.
        return new { policies = await store.GetPoliciesAsync(ct), assignments = assignments.OrderBy(a => a.Priority).ToList() };
    }
}
