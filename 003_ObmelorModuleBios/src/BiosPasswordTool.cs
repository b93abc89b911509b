/*
 * Exposes setting, changing or removing a BIOS admin password as an MCP tool.
 * GetConfirmationValueAsync looks up the agent's hostname, which the summary says 'confirm' must
 * equal. ExecuteAsync parses agentId, mode and the optional credential arguments into a
 * BiosPasswordChange and passes it to IBiosPasswordService.SetAsync, the same service the REST
 * controller calls. Bad arguments throw ModuleMcpToolException, while the service's outcomes come
 * back as data.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bios;

/// <summary>
/// A device's BIOS ADMINISTRATOR password through an MCP client. DESTRUCTIVE
/// (see <see cref="BiosPasswordController"/>): a WRONG current password
/// changes NOTHING, while LOSING the new one locks every later BIOS change on
/// that machine. Needs the BIOS password permission. <c>confirm</c> must be
/// the agent's hostname.
/// </summary>
public sealed class BiosPasswordTool : IModuleMcpTool
{
    public string Name => "bios_password";

    public string Description =>
        "Sets, changes or removes an agent's BIOS ADMINISTRATOR password through the " +
        "vendor's WMI interface (HP, Dell 2018+, Lenovo; Lenovo can only change or remove " +
        "an existing one). A WRONG current password changes nothing; LOSING the new " +
        "password locks every later BIOS change on that machine. 'mode' = Set or Remove; " +
        "'newCredentialId' = the Secret credential holding the new password (Set only); " +
        "the current password is 'currentCredentialId', or none with 'currentIsNone', or " +
        "(both omitted) the agent's escrowed credential. Outcome: Sent, NotLicensed, " +
        "NotFound, NotSupported, InvalidRequest, InProgress, CredentialNotFound, " +
        "CredentialNotAllowed, PasswordFileNotAllowed, NotConnected. The verified answer " +
        "and escrow: GET api/agents/{id}/bios-password. 'confirm' must be the agent's " +
        "hostname.";

    public string RequiredPermission => "bios.password";

    public bool IsDestructive => true;

    /// <summary>Only a recognised agent id gets a hostname to confirm against.</summary>
    public async Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // A malformed agentId gives null rather than an error, so there is no hostname to confirm
        // against.
        if (!Guid.TryParse(context.GetString("agentId"), out var agentId))
        {
            return null;
        }

        var agents = await context.Services.GetRequiredService<IModuleHost>()
            .GetAgentsAsync([agentId], ct);
        // An unknown agent yields no entries, so FirstOrDefault gives null; when several come
        // back, only the first hostname is used.
        return agents.FirstOrDefault()?.Hostname;
    }

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        if (!Guid.TryParse(context.GetString("agentId"), out var agentId))
        {
            throw new ModuleMcpToolException("agentId must be an agent id (GUID).");
        }

        // Matching ignores case, so "remove" parses to Remove.
        if (!Enum.TryParse(context.GetString("mode"), ignoreCase: true, out BiosPasswordMode mode))
        {
            throw new ModuleMcpToolException("mode must be Set or Remove.");
        }

        // currentIsNone counts as true only when the argument is present and is either JSON true
        // or text that GetString returns as "true" in any case, such as "TRUE"; false or an absent
        // argument leaves it false.
        var change = new BiosPasswordChange(
            mode,
            OptionalId(context, "newCredentialId"),
            OptionalId(context, "currentCredentialId"),
            context.Arguments.TryGetValue("currentIsNone", out var none)
            && (none.ValueKind == JsonValueKind.True || string.Equals(
                context.GetString("currentIsNone"), "true", StringComparison.OrdinalIgnoreCase)));
        var result = await context.Services.GetRequiredService<IBiosPasswordService>()
            .SetAsync(agentId, change, context.Username, ct);
        // Every service outcome, Sent or not, is returned as its enum name with the controller's
        // explanation text rather than thrown.
        return new { Outcome = result.Outcome.ToString(), result.Hostname,
                     Message = BiosPasswordService.Explain(result.Outcome) };
    }

    private static Guid? OptionalId(ModuleMcpToolContext context, string name)
    {
        var raw = context.GetString(name);
        // An absent or empty argument means no id, leaving the choice to the service; text that is
        // not a GUID is rejected, not ignored.
        if (raw is null or { Length: 0 })
        {
            return null;
        }

        return Guid.TryParse(raw, out var id) ? id
            : throw new ModuleMcpToolException($"{name} must be a credential id (GUID).");
    }

    /// <summary>
    /// Clone gives a root element independent of the parsed document, so the schema can be kept as
    /// a property of this instance.
    /// </summary>
    public JsonElement InputSchema { get; } = JsonDocument.Parse("""
        {"type":"object","required":["agentId","mode"],"properties":{
          "agentId":{"type":"string","description":"The agent id (GUID)."},
          "mode":{"type":"string","enum":["Set","Remove"],"description":"Set (or change) the admin password, or Remove it."},
          "newCredentialId":{"type":"string","description":"Set only: a Secret credential id (GUID) holding the new password."},
          "currentCredentialId":{"type":"string","description":"A Secret credential id (GUID) holding the current password. Omit to use the escrowed one."},
          "currentIsNone":{"type":"boolean","description":"True when no admin password is set now."}}}
        """).RootElement.Clone();
}
