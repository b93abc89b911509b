using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>MCP tool: an agent's reported volumes, its last collection error and its escrowed keys (ids only, never a key).</summary>
public sealed class BitlockerVolumesTool : IModuleMcpTool
{
    /// <summary>
    /// The tool's identifier as clients call it, so renaming it breaks their calls.
    /// </summary>
    public string Name => "bitlocker_volumes";

    public string Description =>
        "Lists an agent's BitLocker volumes as it last reported them (conversion, protection, method, protectors), "
        + "the last collection error, and the escrowed recovery keys by protector id (no key material).";

    public string RequiredPermission => BitlockerModule.ViewPermission;
    public bool IsDestructive => false;

    /// <summary>
    /// Read-only, so no confirmation value is asked for.
    /// </summary>
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => Task.FromResult<string?>(null);

    public JsonElement InputSchema { get; } = BitlockerMcp.Schema(
        """{"type":"object","properties":{"agentId":{"type":"string","description":"The agent id (GUID)."}},"required":["agentId"]}""");

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await BitlockerMcp.KnownAgentAsync(context, ct);
        var view = await context.Services.GetRequiredService<IBitlockerVolumeStore>().GetAsync(agentId, ct);
        var keys = await context.Services.GetRequiredService<IBitlockerRecoveryKeyStore>().GetKeysAsync(agentId, ct);
        return new
        {
            Volumes = view.Volumes.Select(v => new { v.Status, v.CollectedAt, Unprotected = BitlockerProtection.Unprotected(v.Status)?.ToString() }),
            view.LastError,
            EscrowedKeys = keys.Select(k => new { k.MountPoint, k.ProtectorId, k.EscrowedAt, k.LastVerifiedAt })
        };
    }
}
