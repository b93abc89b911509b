using System.Text.Json;

using Obmelor.Module.Abstractions;

using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// What one device's BIOS is set to, and what it has last said about it. The "what is my BIOS set
/// to" a technician or an AI asks when a device misbehaves; the answer is the device's own WMI
/// provider reading. Each setting carries a <c>displayName</c> / <c>defaultValue</c> where its
/// vendor exposes them (Dell; <c>null</c> otherwise). Values masked as secret on the agent
/// (<c>isRedacted</c>) are withheld.
/// </summary>
public sealed class BiosAgentSettingsTool : IModuleMcpTool
{
    public string Name => "bios_agent_settings";

    public string Description =>
        "Returns an agent's BIOS/UEFI settings as its Windows agent last read them from the " +
        "vendor's in-firmware WMI provider (HP, Dell 2018+, Lenovo): status (Supported, " +
        "NotSupported = no vendor provider or not Windows, Error, NeverReported), vendor, " +
        "model, BIOS version, which BIOS passwords are set (never a value), and every " +
        "attribute with its current value, type, legal values, read-only / physical-presence " +
        "flags and, where the vendor exposes them (Dell), its friendly displayName and factory " +
        "defaultValue (null otherwise). Values of string attributes named like passwords or keys " +
        "are withheld by the agent (isRedacted). Read only.";

    public string RequiredPermission => BiosModule.ViewPermission;

    public bool IsDestructive => false;

    /// <summary>
    /// Read-only tool, so there is nothing for a caller to confirm and no confirmation value is
    /// returned.
    /// </summary>
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// Parsed once per tool instance; Clone detaches the root element from the JsonDocument so the
    /// schema stays valid after the document is collected.
    /// </summary>
    public JsonElement InputSchema { get; } = JsonDocument.Parse("""
        {"type":"object","properties":{"agentId":{"type":"string","description":"The agent id (GUID)."}},"required":["agentId"]}
        """).RootElement.Clone();

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // A missing, empty or non-GUID agentId fails here with the same message, before any
        // service is resolved.
        if (!Guid.TryParse(context.GetString("agentId"), out var agentId))
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        var host = context.Services.GetRequiredService<IModuleHost>();
        var store = context.Services.GetRequiredService<IBiosStore>();
        // A null view means the agent does not exist; an agent that exists but never reported
        // still yields a view, with status NeverReported.
        return await BiosAgentViews.GetAsync(host, store, agentId, ct) ?? throw new ModuleMcpToolException("Agent not found.");
    }
}
