/*
 * Serves the Mac tab's FileVault actions: escrow status reads go straight to the key store, while
 * RotateAsync and RevealAsync check a permission through HasAsync and write an audit entry on
 * every path. Rotation forwards either the entered secret or the unprotected escrowed key in a
 * "rotate" message whose correlation id is a fresh GUID, so FileVaultMessageHandler records any
 * error reply as a failed rotation. Reveal needs a valid reason, a stored key that unprotects to
 * the recovery-key shape and a successful audit write before the key is returned. Each reveal
 * refusal goes through RefuseAsync, which audits and logs its outcome.
 */
using System.Security.Claims;
using System.Text.Json;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The FileVault service: escrow reads, key rotation and the audited reveal.
/// </summary>
public sealed class FileVaultService(
    IFileVaultKeyStore keys,
    IModuleMessageSender sender,
    IModuleHost host,
    IAuditProvider audit,
    BitlockerHostnames hostnames,
    IAuthorizationService? authorization,
    ILogger<FileVaultService> logger) : IFileVaultService
{
    /// <summary>
    /// Kept as a field because the methods declare locals named host that hide the constructor
    /// parameter.
    /// </summary>
    private readonly IModuleHost _host = host;

    /// <summary>
    /// No permission check here.
    /// </summary>
    public Task<FileVaultEscrowInfo?> GetEscrowAsync(Guid agentId, CancellationToken ct)
        => keys.GetAsync(agentId, ct);

    /// <summary>In-module permission check; fails closed without an authorization service or a user.</summary>
    private async Task<bool> HasAsync(ClaimsPrincipal? user, string permission)
        => authorization is not null && user is not null
            && (await authorization.AuthorizeAsync(user, null, "perm:" + permission)).Succeeded;

    public async Task<FileVaultRotateOutcome> RotateAsync(Guid agentId, string? username, string? secret,
        ClaimsPrincipal? user, CancellationToken ct)
    {
        // Falls back to "unknown" when there is no user or name; this is the name audited and
        // logged.
        string by = user?.Identity?.Name ?? "unknown";
        string host = await HostnameAsync(agentId, ct);
        string authentication;
        FileVaultRotateOutcome outcome;

        // A Forbidden outcome skips every step below but is still audited, with authentication
        // "none".
        if (!await HasAsync(user, "bitlocker.manage"))
        {
            authentication = "none";
            outcome = FileVaultRotateOutcome.Forbidden;
        }
        else
        {
            // A blank username becomes null, which selects recovery-key rather than user-password
            // authentication below.
            username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();

            // Both null and "" count as no secret entered.
            if (string.IsNullOrEmpty(secret))
            {
                // No secret entered: authenticate with the escrowed recovery key.
                authentication = "escrowed-key";
                string? stored = await keys.GetEncryptedKeyAsync(agentId, ct);
                // With no stored ciphertext the secret stays null and the outcome becomes
                // NothingToRotateWith.
                secret = stored is null ? null : await _host.UnprotectSecretAsync(stored, ct);
                // Cleared so a rotation with the escrowed key never carries an unlock user.
                username = null;
                // Three cases: no stored key gives NothingToRotateWith, an unprotected value that
                // is not a recovery key gives NotARecoveryKey, anything else may be sent.
                outcome = stored is null ? FileVaultRotateOutcome.NothingToRotateWith
                    : FileVaultMessages.IsRecoveryKeyShape(secret) ? FileVaultRotateOutcome.Sent
                    : FileVaultRotateOutcome.NotARecoveryKey;
            }
            else
            {
                // An entered secret is not shape-checked: with a username it is sent as that
                // user's password, otherwise as a recovery key.
                authentication = username is null ? "recovery-key" : "user-password";
                outcome = FileVaultRotateOutcome.Sent;
            }

            // Sent at this point only means the request may go; it is recomputed from the send
            // result.
            if (outcome == FileVaultRotateOutcome.Sent)
            {
                // A fresh correlation id without the pending- prefix, so error replies to it are
                // reported as failed rotations.
                // Nothing is sent while the module is not licensed; the caller sees SendFailed.
                bool sent = !_host.IsModuleBlocked("filevault") && await sender.SendToAgentAsync(agentId,
                    new ModuleMessage("filevault", "rotate", Guid.NewGuid().ToString(),
                        FileVaultPayload.Serialize(new { username = username, secret = secret })), ct);
                // A blocked module and a send returning false both give SendFailed.
                outcome = sent ? FileVaultRotateOutcome.Sent : FileVaultRotateOutcome.SendFailed;
            }
        }

        // Written on every path; Metadata holds the authentication kind, username and outcome,
        // never the secret.
        await BitlockerAudit.WriteAsync(audit, logger, new AuditEvent
        {
            EventType = "filevault.key-rotation-requested",
            Severity = AuditSeverity.Warning,
            Username = by, AgentId = agentId, AgentHostname = host,
            ResourceType = "FileVaultRecoveryKey", ResourceId = agentId.ToString(), Action = "Rotate",
            Description = "FileVault personal recovery key rotation requested on '" + host + "' (authenticated with: "
                + authentication + (username is null ? "" : ", unlock user " + BitlockerAudit.OneLine(username, 64)) + $"): {outcome}.",
            Metadata = JsonSerializer.Serialize(new { authentication, username = username, outcome = outcome.ToString() }),
            // Success means the request was queued for the agent.
            Success = outcome == FileVaultRotateOutcome.Sent, ErrorMessage = outcome == FileVaultRotateOutcome.Sent ? null : outcome.ToString()
        }, ct);
        // The user name is sanitized before it reaches the log.
        logger.LogInformation("Agent {Hostname}: FileVault key rotation requested by {User}: {Outcome}", host, BitlockerMessageHandler.Sanitize(by), outcome);
        return outcome;
    }

    public async Task<FileVaultRevealResult> RevealAsync(Guid agentId, string? reason,
        ClaimsPrincipal? user, CancellationToken ct)
    {
        string by = user?.Identity?.Name ?? "unknown";
        // Cleaned before the checks, so refusals audit the same cleaned reason.
        string why = BitlockerService.CleanReason(reason);
        string host = await HostnameAsync(agentId, ct);

        // Permission is checked before the reason, so an unauthorized caller with an empty reason
        // is reported as Forbidden.
        if (!await HasAsync(user, "bitlocker.reveal"))
            return await RefuseAsync(FileVaultRevealOutcome.Forbidden, agentId, host, why, by, ct);
        if (!BitlockerService.IsValidReason(why))
            return await RefuseAsync(FileVaultRevealOutcome.ReasonRequired, agentId, host, why, by, ct);

        // No stored ciphertext gives NotFound.
        string? stored = await keys.GetEncryptedKeyAsync(agentId, ct);
        if (stored is null)
            return await RefuseAsync(FileVaultRevealOutcome.NotFound, agentId, host, why, by, ct);

        string key = await _host.UnprotectSecretAsync(stored, ct);
        // A value that does not unprotect to the recovery-key shape gives DecryptFailed and is not
        // returned.
        if (!FileVaultMessages.IsRecoveryKeyShape(key))
            return await RefuseAsync(FileVaultRevealOutcome.DecryptFailed, agentId, host, why, by, ct);

        // TryWriteAsync reports failure instead of throwing, so a key is returned only after its
        // reveal is in the audit log.
        if (!await BitlockerAudit.TryWriteAsync(audit, logger, new AuditEvent
            {
                EventType = "filevault.key-revealed", Severity = AuditSeverity.Warning,
                Username = by, AgentId = agentId, AgentHostname = host,
                ResourceType = "FileVaultRecoveryKey", ResourceId = agentId.ToString(), Action = "Reveal",
                Description = "Revealed the FileVault personal recovery key of '" + host + "'. Reason: " + why,
                Metadata = JsonSerializer.Serialize(new { reason = why }), Success = true
            }, ct))
        {
            logger.LogError("Agent {Hostname}: FileVault recovery key reveal by {User} WITHHELD - the audit entry could not be written",
                host, BitlockerMessageHandler.Sanitize(by));
            // The result carries no key.
            return new(FileVaultRevealOutcome.AuditFailed);
        }
        logger.LogInformation("Agent {Hostname}: FileVault recovery key revealed by {User}", host, BitlockerMessageHandler.Sanitize(by));
        // Revealed is returned only after the audit write succeeded.
        return new(FileVaultRevealOutcome.Revealed, key);
    }

    /// <summary>
    /// Audits and logs a refused reveal and returns a result without a key.
    /// </summary>
    private async Task<FileVaultRevealResult> RefuseAsync(FileVaultRevealOutcome outcome, Guid agentId, string host,
        string reason, string by, CancellationToken ct)
    {
        // The reason appears in the description only when it is not empty; Metadata always carries
        // it.
        await BitlockerAudit.WriteAsync(audit, logger, new AuditEvent
        {
            EventType = "filevault.key-reveal-failed", Severity = AuditSeverity.Warning,
            Username = by, AgentId = agentId, AgentHostname = host,
            ResourceType = "FileVaultRecoveryKey", ResourceId = agentId.ToString(), Action = "Reveal",
            Description = $"FileVault recovery key reveal refused ({outcome}) on '{host}'."
                + (reason.Length > 0 ? " Reason: " + reason : ""),
            Metadata = JsonSerializer.Serialize(new { reason }), Success = false, ErrorMessage = outcome.ToString()
        }, ct);
        logger.LogWarning("Agent {Hostname}: FileVault recovery key reveal by {User} refused: {Outcome}", host, BitlockerMessageHandler.Sanitize(by), outcome);
        return new(outcome);
    }

    /// <summary>
    /// Resolves the hostname the same way FileVaultMessageHandler does, through BitlockerAudit.
    /// </summary>
    private Task<string> HostnameAsync(Guid agentId, CancellationToken ct)
        => BitlockerAudit.HostnameAsync(_host, hostnames, logger, agentId, ct);
}
