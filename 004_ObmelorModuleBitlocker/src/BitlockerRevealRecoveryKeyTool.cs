/*
 * Exposes an MCP tool that returns one escrowed recovery key for an agent and protector. It
 * requires the reveal permission, is marked destructive, and takes the agent's hostname as its
 * confirmation value. ExecuteAsync reads the caller from the current HTTP context and passes the
 * agent, protector id, reason and caller to IBitlockerService.RevealAsync. Every outcome except
 * Revealed becomes a ModuleMcpToolException with a readable message.
 */
using System.Security.Claims;
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

public sealed class BitlockerRevealRecoveryKeyTool : IModuleMcpTool
{
    public string Name => "bitlocker_reveal_recovery_key";

    public string Description =>
        "Reveals one escrowed BitLocker recovery key (48 digits) of an agent - the value lands in this "
        + "conversation. Requires bitlocker.reveal and a reason (a ticket reference, at least 3 "
        + "characters), and is audited with the reason. 'protectorId' comes from the agent's escrow "
        + "list. 'confirm' must be the agent's hostname exactly as Obmelor shows it (not its id).";

    public string RequiredPermission => BitlockerModule.RevealPermission;
    public bool IsDestructive => true;

    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct)
        => BitlockerMcp.HostnameAsync(context, ct);

    public JsonElement InputSchema { get; } = BitlockerMcp.Schema(
        """
        {"type":"object","properties":{
          "agentId":{"type":"string","description":"The agent id (GUID)."},
          "protectorId":{"type":"string","description":"The numerical-password protector id, e.g. {0B5C3A11-...}."},
          "reason":{"type":"string","description":"Mandatory: why the key is needed (audited)."}
        },"required":["agentId","protectorId","reason"]}
        """);

    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        // The id is parsed with BitlockerMcp.AgentId rather than the asynchronous KnownAgentAsync
        // check that the apply tool uses.
        Guid agentId = BitlockerMcp.AgentId(context);

        // Without an HTTP context, such as outside a request, the user is null and the call stops
        // before the service is touched. Otherwise the principal goes to RevealAsync, whose
        // outcomes include Forbidden.
        ClaimsPrincipal? user = context.Services.GetService<IHttpContextAccessor>()?.HttpContext?.User;
        if (user is null)
        {
            throw new ModuleMcpToolException("Revealing a recovery key requires an authenticated caller.");
        }

        var service = context.Services.GetRequiredService<IBitlockerService>();
        // A missing protectorId or reason becomes an empty string rather than null, so RevealAsync
        // always receives two strings.
        BitlockerRevealResult result = await service.RevealAsync(
            agentId, context.GetString("protectorId") ?? "", context.GetString("reason") ?? "", user, ct);

        switch (result.Outcome)
        {
            // Only this case returns data. Key is dereferenced with the null-forgiving operator,
            // so it must be set whenever the outcome is Revealed.
            case BitlockerRevealOutcome.Revealed:
                return new
                {
                    result.Key!.AgentId,
                    result.Key.MountPoint,
                    result.Key.ProtectorId,
                    result.Key.RecoveryPassword
                };
            case BitlockerRevealOutcome.ReasonRequired:
                throw new ModuleMcpToolException("A reason (at least 3 characters) is required to reveal a recovery key.");
            case BitlockerRevealOutcome.NotFound:
                throw new ModuleMcpToolException("No escrowed recovery key for that agent and protector.");
            case BitlockerRevealOutcome.Forbidden:
                throw new ModuleMcpToolException("Revealing a recovery key requires the bitlocker.reveal permission.");
            case BitlockerRevealOutcome.AuditFailed:
                throw new ModuleMcpToolException("The reveal could not be audited, so the key was withheld.");
            // Any outcome not listed above, including enum values added later, is reported as a
            // decryption failure.
            default:
                throw new ModuleMcpToolException("The stored recovery key could not be decrypted.");
        }
    }
}
