using System.Security.Claims;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The BitLocker service: the status request and the audited recovery-key reveal. Its reason
/// rule is shared with FileVault.
/// </summary>
public sealed class BitlockerService(
    IBitlockerRecoveryKeyStore keys,
    IModuleHost host,
    IAuditProvider audit,
    BitlockerHostnames hostnames,
    IAuthorizationService? authorization,
    ILogger<BitlockerService> logger) : IBitlockerService
{
    /// <summary>Longest reason kept; the rest is cut before it is audited.</summary>
    private const int MaxReason = 500;

    private readonly IModuleHost _host = host;

    /// <summary>Asks the agent for a fresh <c>bitlocker/status</c> report.</summary>
    public static Task RequestStatusAsync(IModuleMessageSender sender, Guid agentId, CancellationToken ct)
        => sender.SendToAgentAsync(agentId,
            new ModuleMessage("bitlocker", "status", Guid.NewGuid().ToString(), "{}"), ct);

    /// <summary>The reason as it is checked and audited: one line, trimmed, clamped; never null.</summary>
    public static string CleanReason(string? reason) => BitlockerAudit.OneLine(reason ?? "", MaxReason);

    /// <summary>A reason (a ticket reference) has at least 3 characters.</summary>
    public static bool IsValidReason(string reason) => reason.Length >= 3;

    public async Task<BitlockerRevealResult> RevealAsync(Guid agentId, string protectorId, string reason,
        ClaimsPrincipal user, CancellationToken ct)
    {
        string by = user.Identity?.Name ?? "unknown";
        string why = CleanReason(reason);
        string host = await BitlockerAudit.HostnameAsync(_host, hostnames, logger, agentId, ct);
        // Stored ids are normalised, so the caller's case and brace style do not matter.
        string id = BitlockerEscrowVolumeDto.NormalizeProtectorId(protectorId) ?? BitlockerAudit.OneLine(protectorId, 64);

        if (authorization is null || !(await authorization.AuthorizeAsync(user, null, "perm:bitlocker.reveal")).Succeeded)
            return await RefuseAsync(BitlockerRevealOutcome.Forbidden, agentId, host, "", id, why, by, ct);
        if (!IsValidReason(why))
            return await RefuseAsync(BitlockerRevealOutcome.ReasonRequired, agentId, host, "", id, why, by, ct);

        // Permission and reason are checked before the stored key is read or decrypted; an
        // unknown agent has no keys and ends here as NotFound.
        BitlockerRecoveryKeyInfo? info = (await keys.GetKeysAsync(agentId, ct)).FirstOrDefault(k => k.ProtectorId == id);
        string? stored = info is null ? null : await keys.GetEncryptedPasswordAsync(agentId, id, ct);
        if (info is null || stored is null)
            return await RefuseAsync(BitlockerRevealOutcome.NotFound, agentId, host, "", id, why, by, ct);

        string? password = await _host.UnprotectSecretAsync(stored, ct);
        if (!BitlockerEscrowVolumeDto.IsRecoveryPasswordShape(password))
            return await RefuseAsync(BitlockerRevealOutcome.DecryptFailed, agentId, host, info.MountPoint, id, why, by, ct);

        // The key is returned only once the audit entry is written.
        if (!await BitlockerAudit.TryWriteAsync(audit, logger, new AuditEvent
            {
                EventType = BitlockerAuditEvents.KeyRevealed, Severity = AuditSeverity.Warning,
                Username = by, AgentId = agentId, AgentHostname = host,
                ResourceType = "BitlockerRecoveryKey", ResourceId = id, Action = "Reveal",
                Description = $"Revealed the BitLocker recovery key of {BitlockerAudit.OneLine(info.MountPoint, 64)} ({id}) on '{host}'. Reason: {why}",
                Metadata = BitlockerAudit.Metadata(info.MountPoint, id, why), Success = true
            }, ct))
        {
            logger.LogError("Agent {Hostname}: BitLocker recovery key reveal by {User} WITHHELD - the audit entry could not be written",
                host, BitlockerMessageHandler.Sanitize(by));
            return new(BitlockerRevealOutcome.AuditFailed);
        }
        logger.LogInformation("Agent {Hostname}: BitLocker recovery key {ProtectorId} revealed by {User}", host, id, BitlockerMessageHandler.Sanitize(by));
        return new(BitlockerRevealOutcome.Revealed, new BitlockerRevealedKey(agentId, info.MountPoint, id, password!));
    }

    /// <summary>Every refused reveal is audited as a failure, with the reason when one was given.</summary>
    private async Task<BitlockerRevealResult> RefuseAsync(BitlockerRevealOutcome outcome, Guid agentId, string host,
        string mountPoint, string protectorId, string reason, string by, CancellationToken ct)
    {
        await BitlockerAudit.WriteAsync(audit, logger, new AuditEvent
        {
            EventType = BitlockerAuditEvents.KeyRevealFailed, Severity = AuditSeverity.Warning,
            Username = by, AgentId = agentId, AgentHostname = host,
            ResourceType = "BitlockerRecoveryKey", ResourceId = protectorId, Action = "Reveal",
            Description = $"BitLocker recovery key reveal refused ({outcome}) on '{host}'."
                + (reason.Length > 0 ? " Reason: " + reason : ""),
            Metadata = BitlockerAudit.Metadata(mountPoint, protectorId, reason), Success = false, ErrorMessage = outcome.ToString()
        }, ct);
        logger.LogWarning("Agent {Hostname}: BitLocker recovery key reveal by {User} refused: {Outcome}", host, BitlockerMessageHandler.Sanitize(by), outcome);
        return new(outcome);
    }
}
