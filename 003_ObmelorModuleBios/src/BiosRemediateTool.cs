/*
 * Exposes BIOS remediation as a module MCP tool that needs the bios.remediate permission and is
 * marked destructive. GetConfirmationValueAsync looks up the agent's hostname, which the operator
 * must give back in 'confirm'. ExecuteAsync parses agentId and the optional credential choice,
 * then passes them with the caller's username to IBiosRemediator. It wraps the result with the
 * controller's Explain text. InputSchema describes the arguments that both methods read.
 */
using System.Security.Claims;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// Sends an agent its BIOS baseline's drifted attributes so it writes them to the firmware. The operator
/// confirms with the agent's hostname; the outcome and the per-attribute answer come back to the caller.
/// </summary>
public sealed class BiosRemediateTool : IModuleMcpTool
{
    public string Name => "bios_remediate";

    public string Description =>
        "Sends an agent its BIOS baseline's DRIFTED attributes now (raw vendor names, written through " +
        "the vendor's WMI interface). CHANGES THE MACHINE'S FIRMWARE SETTINGS - they take effect at the " +
        "next restart; BitLocker is suspended for one restart first when a boot/security attribute is " +
        "touched; Secure Boot is never disabled. Outcome: Sent, NotLicensed, NotFound, NotSupported, " +
        "NothingDrifted, CredentialNotFound, CredentialNotAllowed, NotConnected. 'credentialId' = a " +
        "Secret credential holding the BIOS password (omit to use the agent's escrowed BIOS admin " +
        "password; 'noPassword' = true when the machine has none). The per-attribute answer is GET " +
        "api/agents/{id}/bios-remediation. 'confirm' must be the agent's hostname.";

    public string RequiredPermission => "bios.remediate";

    public bool IsDestructive => true;

    public async Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // A missing or non-GUID agentId, or an id with no matching agent, yields null instead of a
        // hostname.
        if (!Guid.TryParse(context.GetString("agentId"), out var agentId))
            return null;
        var agents = await context.Services.GetRequiredService<IModuleHost>()
            .GetAgentsAsync([agentId], ct);
        return agents.FirstOrDefault()?.Hostname;
    }

    // Security: authorized through RequiredPermission "bios.remediate" by the module MCP boundary.
    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        if (!Guid.TryParse(context.GetString("agentId"), out var agentId))
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");

        Guid? credentialId = null;
        var raw = context.GetString("credentialId");
        // An absent or empty credentialId leaves null, which selects the agent's escrowed BIOS
        // admin password; a non-empty value must parse as a GUID or the call fails.
        if (raw is { Length: > 0 })
        {
            if (!Guid.TryParse(raw, out var parsed))
                throw new ModuleMcpToolException("credentialId must be a credential id (GUID).");
            credentialId = parsed;
        }

        // Only a JSON true counts here, so false or the string "true" is ignored; when it counts,
        // the NoPassword sentinel replaces any credentialId given.
        if (context.Arguments.TryGetValue("noPassword", out var noPw) &&
            noPw.ValueKind == System.Text.Json.JsonValueKind.True)
            credentialId = BiosRemediator.NoPassword;

        var remediator = context.Services.GetRequiredService<IBiosRemediator>();
        var result = await remediator.RemediateAsync(agentId, credentialId, context.Username, ct);
        // The outcome is returned by its enum name, e.g. "NothingDrifted", beside the
        // per-attribute settings and the explanation built from the same result.
        return new
        {
            Outcome = result.Outcome.ToString(), Settings = result.Settings,
            Answer = BiosRemediationController.Explain(result),
        };
    }

    /// <summary>
    /// Parsed once per tool instance; Clone copies the root element so it no longer depends on the
    /// parsed document.
    /// </summary>
    public System.Text.Json.JsonElement InputSchema { get; } = System.Text.Json.JsonDocument.Parse(
        """
        {"type":"object","required":["agentId"],"properties":{
  "agentId":{"type":"string","description":"The agent id (GUID)."},
  "credentialId":{"type":"string","description":"A Secret credential id (GUID) holding the BIOS setup password or an HP password file. Omit to use the escrowed one."},
  "noPassword":{"type":"boolean","description":"True when the machine has no BIOS password (overrides the escrow)."}}}
""")
        .RootElement.Clone();
}
