/*
 * Destructive MCP tool that starts encryption. The agent's hostname, from BitlockerMcp, is the
 * value the caller must confirm. Execution resolves the agent, builds a request with the optional
 * policy id and calls EncryptAsync as the context's user.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>MCP tool over <see cref="IBitlockerEncryptAndManage"/>; it changes agent encryption, so it is destructive.</summary>
public sealed class BitlockerEncryptAndManageTool : IModuleMcpTool
{
    public string Name => "bitlocker_encrypt_and_manage";

    public string Description =>
        "Starts BitLocker encryption on an agent whose system volume is fully decrypted and ready, by its effective policy or the one given, and follows it to the end "
        + "(returns Started, NotLicensed, NotWindows, NoInventory, NotNeeded, NotCapable, NoPolicy, PinRequired, InFlight or "
        + "Offline, with the operation). CHANGES AGENT ENCRYPTION. 'confirm' must be the agent's hostname exactly as Obmelor shows it.";

    public string RequiredPermission => BitlockerModule.ManagePermission;
    public bool IsDestructive => true;

    /// <summary>
    /// The value to be echoed back is the agent's hostname as BitlockerMcp reports it, matching the
    /// 'confirm' rule in the description.
    /// </summary>
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => BitlockerMcp.HostnameAsync(context, ct);

    public JsonElement InputSchema { get; } = BitlockerMcp.Schema(
        """
        {"type":"object","properties":{
          "agentId":{"type":"string","description":"The agent id (GUID)."},
          "policyId":{"type":"integer","description":"Optional: an enabled policy to use instead of the effective one."}
        },"required":["agentId"]}
        """);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await BitlockerMcp.KnownAgentAsync(context, ct);
        // policyId is passed into the request as read; the description says the effective policy
        // is used when none is given.
        var result = await context.Services.GetRequiredService<IBitlockerEncryptAndManage>()
            .EncryptAsync(agentId, new BitlockerProtectRequest(context.GetInt32("policyId")), context.Username, ct);
        // The outcome is returned as its name together with the operation, for refusals as well as
        // Started.
        return new { Outcome = result.Outcome.ToString(), result.Op };
    }
}
