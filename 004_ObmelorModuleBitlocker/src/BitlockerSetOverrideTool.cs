/*
 * An MCP tool that sets or clears one agent's BitLocker override through the policy store.
 * GetConfirmationValueAsync supplies the agent's hostname, which the description says the confirm
 * input must match. Before anything is stored, the tool parses the mode strictly and, for a
 * Decrypt override, checks the decrypt permission against the current HTTP user.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// MCP tool: sets or clears an agent's override. Decrypt also needs bitlocker.decrypt, checked here since the
/// host checks only <see cref="RequiredPermission"/>.
/// </summary>
public sealed class BitlockerSetOverrideTool : IModuleMcpTool
{
    public string Name => "bitlocker_set_override";

    public string Description =>
        "Sets an agent's BitLocker override: On (encrypt by its policy), Off (leave the computer alone), Decrypt "
        + "(turn BitLocker off; needs bitlocker.decrypt) or None (clear the override). The change is audited and "
        + "enforcement runs for the agent at once. 'confirm' must be the agent's hostname exactly as Obmelor shows it.";

    public string RequiredPermission => BitlockerModule.ManagePermission;
    public bool IsDestructive => true;

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) => BitlockerMcp.HostnameAsync(context, ct);

    public JsonElement InputSchema { get; } = BitlockerMcp.Schema(
        """
        {"type":"object","properties":{
          "agentId":{"type":"string","description":"The agent id (GUID)."},
          "mode":{"type":"string","enum":["On","Off","Decrypt","None"]},
          "reason":{"type":"string","description":"Why (audited)."}
        },"required":["agentId","mode"]}
        """);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = await BitlockerMcp.KnownAgentAsync(context, ct);
        var store = context.Services.GetRequiredService<IBitlockerPolicyStore>();
        var mode = context.GetString("mode");
        // None is handled before enum parsing because it clears the override rather than naming a
        // mode; the result reports what ClearOverrideAsync returned.
        if (mode == "None")
            return new { Cleared = await store.ClearOverrideAsync(agentId, context.Username, ct) };
        // Parsing is case-sensitive, so "on" is rejected. IsDefined also rejects a numeric string
        // such as "7", which TryParse accepts when 7 is not a member.
        if (!Enum.TryParse<BitlockerOverrideMode>(mode, ignoreCase: false, out var parsed) || !Enum.IsDefined(parsed))
            throw new ModuleMcpToolException("mode must be On, Off, Decrypt or None.");
        if (parsed == BitlockerOverrideMode.Decrypt)
        {
            // With no HTTP context or no user, a Decrypt override is refused.
            var user = context.Services.GetService<IHttpContextAccessor>()?.HttpContext?.User;
            var auth = context.Services.GetRequiredService<IAuthorizationService>();
            if (user is null || !(await auth.AuthorizeAsync(user, PermissionPolicy.For(BitlockerModule.DecryptPermission))).Succeeded)
                throw new ModuleMcpToolException("A Decrypt override requires the bitlocker.decrypt permission.");
        }
        var set = await store.SetOverrideAsync(agentId, parsed, context.GetString("reason"), context.Username, ct);
        // The stored override's mode, setter and time are returned as the tool result.
        return new { Mode = set.Mode.ToString(), set.SetBy, set.SetAt };
    }
}
