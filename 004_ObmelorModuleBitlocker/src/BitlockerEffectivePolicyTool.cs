/*
 * Read-only MCP tool for one agent. It turns the input into a known agent id through BitlockerMcp,
 * then resolves the effective policy and reads the sync state from the context's services. It
 * returns an anonymous object in which each enum appears as its name.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>MCP tool: an agent's effective BitLocker policy, where it came from and its sync state.</summary>
public sealed class BitlockerEffectivePolicyTool : IModuleMcpTool
{
    public string Name => "bitlocker_effective_policy";

    public string Description =>
        "Shows the BitLocker policy in force for an agent (Encrypt, Decrypt or None), the assignment or override "
        + "it comes from, and the agent's sync state (InSync, Drift, Applying, Failed, ...).";

    public string RequiredPermission => BitlockerModule.ViewPermission;
    public bool IsDestructive => false;

    /// <summary>
    /// This non-destructive tool produces no confirmation value.
    /// </summary>
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    public JsonElement InputSchema { get; } = BitlockerMcp.Schema(
        """{"type":"object","properties":{"agentId":{"type":"string","description":"The agent id (GUID)."}},"required":["agentId"]}""");

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // The agent id is read and checked by BitlockerMcp before either store is consulted.
        var agentId = await BitlockerMcp.KnownAgentAsync(context, ct);
        var effective = await context.Services.GetRequiredService<IBitlockerPolicyResolver>().ResolveAsync(agentId, ct);
        var sync = await context.Services.GetRequiredService<IBitlockerSyncStateStore>().GetAsync(agentId, ct);
        // Only selected policy fields are returned; Policy is null when the resolver supplied
        // none.
        return new
        {
            Mode = effective.Mode.ToString(),
            Source = effective.Source.ToString(),
            Policy = effective.Policy is { } p
                ? new { p.Id, p.Name, EncryptionMethod = p.EncryptionMethod.ToString(), OsProtector = p.OsProtector.ToString(), p.EncryptFullVolume, p.RequireEscrowBeforeEnable }
                : null,
            effective.MatchedAssignment,
            OverrideMode = effective.OverrideMode?.ToString(),
            SyncStatus = sync?.Status.ToString(),
            SyncDetail = sync?.Detail
        };
    }
}
