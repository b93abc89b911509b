/*
 * Handles agent messages whose module id is "filevault", compared case-insensitively, and records
 * each outcome in the key store, the audit log and the logger. An "escrow" message is validated,
 * protected by the host and stored, and is always answered with "escrow-ack" carrying stored true
 * or false under the agent's correlation id. "rotate-result" and error replies become failed
 * rotations through FailedAsync, which stores only the sanitized error. Error replies whose
 * correlation id starts with "pending-" answer the connect-time request sent by
 * FileVaultAgentConnectedHandler and are dropped, like unknown types, before any tab notification.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Agent messages under module id <c>filevault</c>: escrowed keys, failed rotations, and
/// errors that answer a rotation request. Errors answering a pending- request are ignored.
/// </summary>
public sealed class FileVaultMessageHandler(
    IModuleHost host,
    IFileVaultKeyStore store,
    IModuleMessageSender sender,
    BitlockerHostnames hostnames,
    ILogger<FileVaultMessageHandler> logger,
    IAuditProvider? audit = null,
    IModuleAgentNotifier? notifier = null
) : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    /// <summary>
    /// Kept as a field because HandleAsync declares a local named host that hides the constructor
    /// parameter.
    /// </summary>
    private readonly IModuleHost _host = host;

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        ModuleMessage msg = e.Message;
        // Ordinal ignore-case, so "FileVault" and "filevault" both match.
        if (!string.Equals(msg.ModuleId, "filevault", StringComparison.OrdinalIgnoreCase)) return;

        // Resolved for every filevault message, including those the switch then ignores.
        string host = await BitlockerAudit.HostnameAsync(_host, hostnames, logger, e.AgentId, ct);
        switch (msg.Type)
        {
            case "escrow":
                // A missing or non-string recoveryKey reads as null, which StoreAsync refuses.
                bool stored = await StoreAsync(e, FileVaultPayload.Read(msg.JsonPayload, "recoveryKey"), host, ct);
                // The ack goes out whether or not the key was stored; echoing the agent's
                // correlation id lets it pair the ack with its escrow.
                await sender.SendToAgentAsync(e.AgentId,
                    new ModuleMessage("filevault", "escrow-ack", msg.CorrelationId,
                        FileVaultPayload.Serialize(new { stored })), ct);
                break;
            case "rotate-result":
                // The fallback text is used when the payload carries no string "error".
                await FailedAsync(e, FileVaultPayload.Read(msg.JsonPayload, "error") ?? "The agent reported a failed rotation.", host, ct);
                break;
            // With a correlation id such as "pending-…" the guard fails and the message falls to
            // default, so no error is stored for the connect-time request.
            case "error.unsupported" when !msg.CorrelationId.StartsWith("pending-", StringComparison.Ordinal):
                // The rotation request reached an agent that predates this handler, so the
                // rotation was never attempted.
                await FailedAsync(e, "This agent does not support FileVault escrow - update the macOS agent to 1.2.123 or later.", host, ct);
                break;
            // Same pending- guard as above; only replies to a real rotate request are recorded.
            case "error.handler" when !msg.CorrelationId.StartsWith("pending-", StringComparison.Ordinal):
                await FailedAsync(e, FileVaultPayload.Read(msg.JsonPayload, "error") ?? "The agent's FileVault handler failed.", host, ct);
                break;
            // Returning here skips the notification, since nothing was stored.
            default:
                return;
        }

        // After the result is stored, so the open tabs re-read it. A failure to notify must
        // not fail agent message processing.
        if (notifier is not null)
        {
            // The filter lets cancellation propagate; any other failure is logged by exception
            // type name only.
            try { await notifier.NotifyAsync(e.AgentId, "filevault", ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning("Agent {Hostname}: the open FileVault tabs could not be told ({Error})", host, ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Stores an escrowed key, protected by the host. A value that is not a recovery key is
    /// refused and nothing previously stored is touched.
    /// </summary>
    private async Task<bool> StoreAsync(ModuleMessageReceivedEvent e, string? key, string host, CancellationToken ct)
    {
        // The shape check runs before any write, so a refused value leaves the stored key as it
        // was.
        if (!FileVaultMessages.IsRecoveryKeyShape(key))
        {
            logger.LogWarning("Agent {Hostname}: FileVault escrow ignored - not a recovery key", host);
            return false;
        }
        try
        {
            // The key is protected first and saved with the event's OccurredAt as EscrowedAt; a
            // failure in either step is caught below.
            await store.SaveKeyAsync(e.AgentId, await _host.ProtectSecretAsync(key!, ct), e.OccurredAt, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Returning false makes the ack report stored=false, and no success audit is written.
            logger.LogError("Agent {Hostname}: FileVault recovery key NOT stored ({Error})", host, ex.GetType().Name);
            return false;
        }
        // The audit entry is written only after the save has succeeded.
        await BitlockerAudit.WriteAsync(audit, logger, new AuditEvent
        {
            EventType = "filevault.key-escrowed", Username = "system",
            AgentId = e.AgentId, AgentHostname = host,
            ResourceType = "FileVaultRecoveryKey", ResourceId = e.AgentId.ToString(), Action = "Escrow",
            Description = "Escrowed the new FileVault personal recovery key of '" + host + "'. The previous key no longer unlocks the Mac.",
            Success = true
        }, ct);
        logger.LogInformation("Agent {Hostname}: FileVault personal recovery key escrowed", host);
        return true;
    }

    private async Task FailedAsync(ModuleMessageReceivedEvent e, string error, string host, CancellationToken ct)
    {
        // Sanitized once so the store, the audit entry and the log all carry the same text.
        string clean = BitlockerMessageHandler.Sanitize(error);
        // Not wrapped in a try: an exception here leaves HandleAsync before the audit entry and
        // the notification.
        await store.SaveErrorAsync(e.AgentId, clean, e.OccurredAt, ct);
        await BitlockerAudit.WriteAsync(audit, logger, new AuditEvent
        {
            EventType = "filevault.key-rotation-failed", Severity = AuditSeverity.Warning,
            Username = "system", AgentId = e.AgentId, AgentHostname = host,
            ResourceType = "FileVaultRecoveryKey", ResourceId = e.AgentId.ToString(), Action = "Rotate",
            Description = "FileVault recovery key rotation on '" + host + "' failed; the previous key is still valid. " + clean,
            Success = false, ErrorMessage = clean
        }, ct);
        logger.LogWarning("Agent {Hostname}: FileVault recovery key rotation failed: {Error}", host, clean);
    }
}
