/*
 * Handles an agent's answer to a rotate request. Messages for other modules or types are skipped,
 * and a malformed payload is logged and dropped. Otherwise an error, or an empty rotated list, is
 * audited as a failed rotation. Each rotated pair with two usable protector ids then has its old
 * key row retired through the store and a KeyRotated entry written, whose text says whether the
 * old key was kept. When a notifier is registered, it is then called for the agent under the
 * bitlocker module id.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Handles <c>bitlocker/rotate-result</c>: each replaced protector's old key row is retired (only once the new
/// one is stored) and audited; an error is audited as a failed rotation.
/// </summary>
public sealed class BitlockerRotateResultHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IBitlockerRecoveryKeyStore _keys;
    private readonly BitlockerHostnames _hostnames;
    private readonly ILogger<BitlockerRotateResultHandler> _logger;
    private readonly IAuditProvider? _audit;
    private readonly IModuleAgentNotifier? _notifier;

    public BitlockerRotateResultHandler(IBitlockerRecoveryKeyStore keys, BitlockerHostnames hostnames,
        ILogger<BitlockerRotateResultHandler> logger, IAuditProvider? audit = null, IModuleAgentNotifier? notifier = null)
    {
        _keys = keys;
        _hostnames = hostnames;
        _logger = logger;
        _audit = audit;
        _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        var msg = e.Message;
        // The module id match ignores case, but the type must be exactly rotate-result.
        if (!string.Equals(msg.ModuleId, "bitlocker", StringComparison.OrdinalIgnoreCase) || msg.Type != "rotate-result")
            return;
        var host = _hostnames.For(e.AgentId);
        var result = BitlockerWire.Parse<BitlockerRotateResult>(msg.JsonPayload);
        if (result is null)
        {
            _logger.LogWarning("Agent {Hostname}: malformed BitLocker rotate-result ignored", host);
            return;
        }

        // A payload with Error set, or with Rotated null or empty, counts as failed, and the fixed
        // text stands in when Error is null. Both can hold at once: an error that comes with
        // rotated pairs is audited as failed, and the pairs below are still retired.
        if (result.Error is not null || result.Rotated is not { Count: > 0 })
        {
            var error = BitlockerMessageHandler.Sanitize(result.Error ?? "No protector was rotated.");
            await AuditAsync(BitlockerAuditEvents.KeyRotationFailed, e, host, null, $"'{host}' failed to rotate its BitLocker recovery keys: {error}", error, ct);
        }
        // A null Rotated list is walked as empty.
        foreach (var pair in result.Rotated ?? [])
        {
            var oldId = BitlockerEscrowVolumeDto.NormalizeProtectorId(pair.OldProtectorId);
            var newId = BitlockerEscrowVolumeDto.NormalizeProtectorId(pair.NewProtectorId);
            // A pair whose old or new id does not normalise is skipped without an audit entry.
            if (oldId is null || newId is null)
                continue;
            // When this returns false, the audit text notes that the old key is kept until the new
            // one is escrowed.
            var retired = await _keys.RetireKeyAsync(e.AgentId, oldId, newId, ct);
            await AuditAsync(BitlockerAuditEvents.KeyRotated, e, host, newId,
                $"'{host}' rotated the BitLocker recovery key {oldId} to {newId}{(retired ? "" : "; the old key is kept until the new one is escrowed")}.", null, ct);
        }
        if (_notifier is not null)
            await _notifier.NotifyAsync(e.AgentId, "bitlocker", ct);
    }

    /// <summary>
    /// Severity and Success follow error: null gives Information and true, any text gives Warning
    /// and false. The resource id is the new protector id, or null for a failed rotation.
    /// </summary>
    private Task AuditAsync(string type, ModuleMessageReceivedEvent e, string host, string? protectorId, string description, string? error, CancellationToken ct) =>
        BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = type,
            Severity = error is null ? AuditSeverity.Information : AuditSeverity.Warning,
            Username = "system",
            AgentId = e.AgentId,
            AgentHostname = host,
            CorrelationId = e.Message.CorrelationId,
            ResourceType = "BitlockerRecoveryKey",
            ResourceId = protectorId,
            Action = "Rotate",
            Description = description,
            Success = error is null,
            ErrorMessage = error
        }, ct);
}
