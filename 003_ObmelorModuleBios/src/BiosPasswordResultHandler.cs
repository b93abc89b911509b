/*
 * Takes an agent's answer to a BIOS password order and closes the matching pending escrow entry.
 * Messages from other modules or of other types are ignored. The payload is deserialized and
 * handed, with its correlation id, to the escrow store. Only an answer that completes a pending
 * entry is audited and passed to the agent notifier. The hostname is looked up first so that each
 * log line and audit row can name the agent, falling back to the agent id.
 */
using System.Text.Json;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// Records an agent's <c>password.result</c> against its pending escrow entry and audits it. It
/// subscribes to <see cref="ModuleMessageReceivedEvent"/> and acts only on this module's
/// password answers.
/// </summary>
public sealed class BiosPasswordResultHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IBiosPasswordEscrowStore _escrow;
    private readonly IAuditProvider _audit;
    private readonly IModuleHost _host;
    private readonly ILogger<BiosPasswordResultHandler> _logger;
    private readonly IModuleAgentNotifier? _notifier;

    public BiosPasswordResultHandler(IBiosPasswordEscrowStore escrow, IAuditProvider audit, IModuleHost host,
        ILogger<BiosPasswordResultHandler> logger, IModuleAgentNotifier? notifier = null)
    {
        _escrow = escrow; _audit = audit; _host = host; _logger = logger; _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        if (!string.Equals(e.Message.ModuleId, "bios", StringComparison.OrdinalIgnoreCase))
            return;

        var type = e.Message.Type ?? "";
        // A leading "bios." in any case (five characters) is cut before the exact, case-sensitive
        // compare, so both the prefixed and the bare type are accepted.
        if (type.StartsWith("bios.", StringComparison.OrdinalIgnoreCase)) type = type[5..];
        if (!string.Equals(type, BiosMessages.PasswordResult, StringComparison.Ordinal)) return;

        // If the host no longer lists the agent, the agent's id in text form stands in as its
        // name.
        var hostname = (await _host.GetAgentsAsync([e.AgentId], ct)).FirstOrDefault()?.Hostname
                       ?? e.AgentId.ToString();
        BiosPasswordResult? result;
        try
        {
            // A missing payload and JSON that fails to parse both end as null, so both take the
            // malformed path below.
            result = e.Message.JsonPayload is { } p
                ? JsonSerializer.Deserialize<BiosPasswordResult>(p, BiosWire.Json) : null;
        }
        catch (JsonException)
        {
            result = null;
        }
        // Without a correlation id the answer cannot be tied to a pending change, so it is treated
        // as malformed too.
        if (result is null || e.Message.CorrelationId is not { } correlationId)
        {
            _logger.LogWarning("Agent {Hostname}: malformed BIOS password.result ignored",
                BiosReportHandler.Sanitize(hostname));
            return;
        }

        // A late or repeated answer matches no pending entry and changes nothing.
        var escrow = await _escrow.CompleteAsync(e.AgentId, correlationId, result, e.OccurredAt, ct);
        if (escrow is null)
        {
            _logger.LogInformation("Agent {Hostname}: BIOS password.result matches no pending change",
                BiosReportHandler.Sanitize(hostname));
            return;
        }

        // Any outcome other than Succeeded is audited as a failure at Warning severity, with the
        // agent's sanitized message as the error text.
        var success = result.Outcome == BiosPasswordOutcome.Succeeded;
        await BiosRemediationAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            Username = "system", Success = success,
            EventType = BiosAuditEvents.PasswordResult,
            Severity = success ? AuditSeverity.Information : AuditSeverity.Warning,
            AgentId = e.AgentId, AgentHostname = hostname,
            Action = "PasswordResult", ResourceType = "Agent", ResourceId = e.AgentId.ToString(),
            CorrelationId = correlationId,
            ErrorMessage = success ? null : BiosReportHandler.Sanitize(result.Message),
            Description = $"BIOS password {escrow.PendingMode} on '{BiosReportHandler.Sanitize(hostname)}': {result.Outcome}.",
            Metadata = JsonSerializer.Serialize(new
            {
                agentId = e.AgentId, vendor = BiosReportHandler.Sanitize(result.Vendor), outcome = result.Outcome.ToString(),
                returnCode = BiosReportHandler.Sanitize(result.ReturnCode), result.IsSetAfter,
                credential = escrow.PendingCredentialName,
            }),
        }, ct);
        await BiosRemediationAudit.NotifyAsync(_notifier, _logger, e.AgentId, ct);
    }
}
