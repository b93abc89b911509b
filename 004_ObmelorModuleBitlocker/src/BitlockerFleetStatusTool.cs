/*
 * Exposes a read-only MCP tool with no arguments that joins two lookups: agents per sync status
 * from the sync-state store, and the compliance result from the compliance service. Both services
 * are resolved from the tool context on each call, and the tool needs only the view permission.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>MCP tool: agents per sync status, and the compliance measure against the settings' baseline.</summary>
public sealed class BitlockerFleetStatusTool : IModuleMcpTool
{
    public string Name => "bitlocker_fleet_status";

    public string Description =>
        "Counts agents per BitLocker sync status and reports compliance: of the Windows agents in the compliance "
        + "collection, how many have a fully encrypted, protected system volume matching the baseline policy.";

    public string RequiredPermission => BitlockerModule.ViewPermission;
    public bool IsDestructive => false;

    /// <summary>
    /// No confirmation value is ever asked for, in line with IsDestructive being false.
    /// </summary>
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    /// <summary>
    /// An empty object schema: the tool takes no arguments.
    /// </summary>
    public JsonElement InputSchema { get; } = BitlockerMcp.Schema("""{"type":"object","properties":{}}""");

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var fleet = await context.Services.GetRequiredService<IBitlockerSyncStateStore>().GetFleetStatusAsync(ct);
        var compliance = await context.Services.GetRequiredService<IBitlockerCompliance>().GetAsync(ct);
        return new
        {
            SyncCounts = fleet?.SyncCounts.ToDictionary(c => c.Key.ToString(), c => c.Value),
            Compliance = compliance
        };
    }
}
