/*
 * Settles the sync state row when an agent answers a BitLocker apply. A result that parses and
 * carries the correlation id stored on the agent's row updates that row's status, detail and
 * result time. It then writes an audit event and informs the notifier. An answer for any other
 * correlation id leaves the row untouched.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Handles <c>bitlocker/apply-result</c>: the answer to the apply the sync state row waits for (same correlation
/// id) sets it InSync or Failed and is audited; any other answer is stale and ignored.
/// </summary>
public sealed class BitlockerApplyResultHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IBitlockerSyncStateStore _sync;
    private readonly BitlockerHostnames _hostnames;
    private readonly ILogger<BitlockerApplyResultHandler> _logger;
    private readonly IAuditProvider? _audit;
    private readonly IModuleAgentNotifier? _notifier;

    public BitlockerApplyResultHandler(IBitlockerSyncStateStore sync, BitlockerHostnames hostnames,
        ILogger<BitlockerApplyResultHandler> logger, IAuditProvider? audit = null, IModuleAgentNotifier? notifier = null)
    {
        _sync = sync;
        _hostnames = hostnames;
        _logger = logger;
        _audit = audit;
        _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        var msg = e.Message;
        // The module id match ignores case, but the type must be exactly "apply-result", so
        // "Apply-Result" is dropped.
        if (!string.Equals(msg.ModuleId, "bitlocker", StringComparison.OrdinalIgnoreCase) || msg.Type != "apply-result")
            return;
        // The name is resolved without a call to the host, so the log can name the agent even when
        // the payload is bad.
        var host = _hostnames.For(e.AgentId);
        var result = BitlockerWire.Parse<BitlockerApplyResult>(msg.JsonPayload);
        if (result is null)
        {
            _logger.LogWarning("Agent {Hostname}: malformed BitLocker apply-result ignored", host);
            return;
        }
        var state = await _sync.GetAsync(e.AgentId, ct);
        // A missing row, or a row now waiting on a different apply, makes this answer stale.
        // Comparing the ids keeps an old answer from overwriting the status of a newer apply.
        if (state is null || state.CorrelationId != msg.CorrelationId)
        {
            _logger.LogDebug("Agent {Hostname}: BitLocker apply-result for an apply no longer awaited", host);
            return;
        }

        // A failure with no error text still gets a fixed message. The sanitized string feeds the
        // row's Detail, the audit description and the audit error. Success sets Detail to null.
        var error = result.Success ? null : BitlockerMessageHandler.Sanitize(result.Error ?? "The agent reported a failure.");
        // The with-copy keeps every other field of the stored row, including its correlation id.
        await _sync.UpsertAsync(state with
        {
            Status = result.Success ? BitlockerSyncStatus.InSync : BitlockerSyncStatus.Failed,
            Detail = error,
            LastResultAt = e.OccurredAt
        }, ct);
        await BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = result.Success ? BitlockerAuditEvents.EnforcementApplied : BitlockerAuditEvents.EnforcementFailed,
            Severity = result.Success ? AuditSeverity.Information : AuditSeverity.Warning,
            Username = "system",
            AgentId = e.AgentId,
            AgentHostname = host,
            CorrelationId = msg.CorrelationId,
            ResourceType = "Agent",
            ResourceId = e.AgentId.ToString(),
            Action = "ApplyResult",
            Description = result.Success ? $"'{host}' applied its BitLocker policy." : $"'{host}' failed to apply its BitLocker policy: {error}",
            Success = result.Success,
            ErrorMessage = error
        }, ct);
        // Open screens are told only when a notifier was registered; without one, the row and the
        // audit still change.
        if (_notifier is not null)
            await _notifier.NotifyAsync(e.AgentId, "bitlocker", ct);
    }
}
