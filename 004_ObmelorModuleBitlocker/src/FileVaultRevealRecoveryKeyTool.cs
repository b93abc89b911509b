/*
 * Exposes the FileVault reveal as a module MCP tool. Because it is marked destructive and its
 * confirmation value comes from the agent's hostname, the caller must confirm with that hostname
 * before it runs. ExecuteAsync reads the agent id and reason from the tool context and takes the
 * principal from the current HTTP request. It then calls IFileVaultService.RevealAsync, the same
 * call the HTTP controller uses. A success returns the key in an object, and every other outcome
 * becomes a ModuleMcpToolException carrying the same message the controller returns.
 */
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

// Reveals a recovery key: returns the decrypted secret itself, mirroring
// POST /api/filevault/agents/{id}/reveal (body {"reason": "..."}). The reveal is
// audited with the given reason. Gated by bitlocker.reveal.
public sealed class FileVaultRevealRecoveryKeyTool : IModuleMcpTool
{
    public string Name => "filevault_reveal_recovery_key";

    public string Description =>
        "Reveals the escrowed FileVault personal recovery key (xxxx-xxxx-xxxx-xxxx-xxxx-xxxx) of a macOS agent - " +
        "the value lands in this conversation. Requires bitlocker.reveal and a reason (at least 3 characters), " +
        "and is audited with the reason. 'confirm' must be the agent's hostname exactly as Obmelor shows it (not its id).";

    public string RequiredPermission => "bitlocker.reveal";

    // Returns a secret into the calling transport, so every call needs confirmation.
    public bool IsDestructive => true;

    // The confirmation must be the hostname, not the id.
    public Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct) =>
        BitlockerMcp.HostnameAsync(context, ct);

    /// <summary>
    /// Failures are thrown as exceptions rather than returned, so the only normal return value
    /// contains the key.
    /// </summary>
    public async Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct)
    {
        var agentId = BitlockerMcp.AgentId(context);
        // The accessor may be unregistered, or there may be no current request. Either way the
        // principal is null and the call stops before the service is reached.
        var httpContext = context.Services.GetService<IHttpContextAccessor>()?.HttpContext;
        var principal = httpContext?.User
            ?? throw new ModuleMcpToolException("Revealing a recovery key requires an authenticated caller.");
        // A missing reason is sent as an empty string, matching the controller, so the service's
        // ReasonRequired outcome handles it.
        var result = await context.Services.GetRequiredService<IFileVaultService>()
            .RevealAsync(agentId, context.GetString("reason") ?? "", principal, ct);
        switch (result.Outcome)
        {
            case FileVaultRevealOutcome.Revealed:
                return new { agentId, recoveryKey = result.RecoveryKey };
            case FileVaultRevealOutcome.ReasonRequired:
                throw new ModuleMcpToolException("A reason (at least 3 characters) is required to reveal a recovery key.");
            case FileVaultRevealOutcome.NotFound:
                throw new ModuleMcpToolException("No FileVault recovery key is escrowed for that agent.");
            case FileVaultRevealOutcome.Forbidden:
                throw new ModuleMcpToolException("Revealing a recovery key requires the bitlocker.reveal permission.");
            case FileVaultRevealOutcome.AuditFailed:
                throw new ModuleMcpToolException("The reveal could not be audited, so the key was withheld.");
            // This arm catches every outcome not named above and reports it as a decryption
            // failure.
            default:
                throw new ModuleMcpToolException("The stored recovery key could not be decrypted.");
        }
    }

    /// <summary>
    /// The schema is built once when the instance is created. It marks both agentId and reason as
    /// required, so the reason is mandatory at the schema level as well.
    /// </summary>
    public JsonElement InputSchema { get; } = BitlockerMcp.Schema("""
{"type":"object","properties":{
  "agentId":{"type":"string","description":"The agent id (GUID)."},
  "reason":{"type":"string","description":"Mandatory: why the key is needed (audited)."}
},"required":["agentId","reason"]}
""");
}
