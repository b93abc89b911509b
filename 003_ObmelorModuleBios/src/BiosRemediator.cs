using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Obmelor.Module.Bios;

/// <summary>
/// Builds and sends the <c>bios.apply</c> order for one agent: the baseline's currently drifted
/// attributes only, plus the BIOS password resolved from a stored secret credential.
///
/// <para>The password never leaves the server in any other shape. It is resolved here at send
/// time, so a secret owner's <c>credentials.use</c> permission decides whether the caller may
/// use it, and it is placed into exactly one message for exactly one agent. Nothing is
/// interpolated into an audit entry, a log line, a progress row, or the URL.</para>
/// </summary>
public sealed class BiosRemediator : IBiosRemediator
{
    /// <summary>
    /// The well-known id for "set the BIOS without a password". A constant rather than a
    /// <see cref="BiosRemediateRequest.CredentialId"/> being null, because null already means
    /// an inherited default and must not also mean an explicit "none".
    /// </summary>
    public static readonly Guid NoPassword = Guid.Empty;

    private readonly IModuleHost _host;
    private readonly BiosComplianceService _compliance;
    private readonly IModuleMessageSender _messages;
    private readonly IBiosRemediationStore _store;
    private readonly IAuditProvider _audit;
    private readonly ILogger<BiosRemediator> _logger;
    private readonly IModuleAgentNotifier? _notifier;
    private readonly IBiosPasswordEscrowStore? _escrow;

    public BiosRemediator(
        IModuleHost host,
        BiosComplianceService compliance,
        IModuleMessageSender messages,
        IBiosRemediationStore store,
        IAuditProvider audit,
        ILogger<BiosRemediator> logger,
        IModuleAgentNotifier? notifier = null,
        IBiosPasswordEscrowStore? escrow = null)
    {
        _host = host; _compliance = compliance; _messages = messages;
        _store = store; _audit = audit; _logger = logger; _notifier = notifier; _escrow = escrow;
    }

    public async Task<BiosRemediateResult> RemediateAsync(Guid agentId, Guid? credentialId, string? requestedBy, CancellationToken ct)
    {
        // Not licensed means the feature does not exist, even for a caller who holds the
        // right permission.
        if (_host.IsModuleBlocked("bios"))
            return new BiosRemediateResult(BiosRemediateOutcome.NotLicensed);

        var agent = await _compliance.GetAgentAsync(agentId, ct);
        if (agent is null)
            return new BiosRemediateResult(BiosRemediateOutcome.NotFound);

        if (agent.State == BiosComplianceState.NotSupported)
            return new BiosRemediateResult(BiosRemediateOutcome.NotSupported);

        // Only attributes in the Drifted state go out, each with its desired value. Compliant or
        // unknown attributes are never re-sent, so a push cannot overwrite a value that already
        // matches.
        var drifted = agent.Settings
            .Where(s => s.State == BiosSettingState.Drifted)
            .Select(s => new BiosApplySetting(s.Name, s.Desired))
            .ToList();

        // Both checks are needed. An agent marked Drifted with no drifted attribute left, or
        // drifted attributes under a non-Drifted agent state, sends nothing.
        if (agent.State != BiosComplianceState.Drifted || drifted.Count == 0)
            return new BiosRemediateResult(BiosRemediateOutcome.NothingDrifted);

        // The well-known id means set without a password; no choice at all inherits the
        // credential escrowed for this agent, if there is one.
        if (credentialId == NoPassword)
            credentialId = null;
        else if (credentialId is null)
            credentialId = _escrow is null ? null : (await _escrow.GetAsync(agentId, ct))?.CredentialId;

        string? password = null;
        string? credentialName = null;
        if (credentialId is { } id)
        {
            // The name is looked up before the value is resolved. A credential missing from the
            // list then ends as CredentialNotFound below, even when the value call succeeds.
            credentialName = (await _host.GetSecretCredentialsAsync(ct))
                .FirstOrDefault(c => c.Id == id)?.Name;
            try
            {
                // The caller is passed on, so the host's credentials.use check applies to this
                // person and not to the module.
                password = await _host.GetSecretCredentialValueAsync(id, requestedBy, ct);
            }
            catch (UnauthorizedAccessException)
            {
                // Neither the credential's name nor the secret behind it is disclosed.
                return new BiosRemediateResult(BiosRemediateOutcome.CredentialNotAllowed);
            }
            // A null value or an unknown name both count as not found. A credential the caller may
            // use but that does not resolve to a secret is never sent as "no password".
            if (password is null || credentialName is null)
                return new BiosRemediateResult(BiosRemediateOutcome.CredentialNotFound);
        }

        // A null password splits as well. This path is taken for both "no password" and no
        // escrowed credential.
        var (setup, start) = BiosPasswordSecret.Split(password);
        var request = new BiosApplyRequest(drifted, setup, start, agent.Baseline?.Name);

        // A fresh id per order, sent in the "N" form with no dashes, is the message's correlation
        // id.
        var requestId = Guid.NewGuid();
        var sent = await _messages.SendToAgentAsync(agentId,
            new ModuleMessage("bios", "apply",
                requestId.ToString("N"), JsonSerializer.Serialize(request, BiosWire.Json)), ct);
        if (!sent)
            return new BiosRemediateResult(BiosRemediateOutcome.NotConnected);

        // Only after the message was handed over does the order exist to be tracked. No
        // message (agent disconnected between the compliance read and now) => no audit row
        // claiming a change the agent will never receive.
        var startedAt = DateTime.Now;
        // The store row, the audit row and the notification all follow a successful send, in this
        // order. The audit records the credential's name only, never the password.
        await _store.StartAsync(agentId, agent.Baseline?.Name, drifted, requestedBy, startedAt, ct);
        await BiosRemediationAudit.WriteAsync(_audit, _logger,
            BiosRemediationAudit.Requested(agent, drifted, credentialName, requestedBy), ct);
        await BiosRemediationAudit.NotifyAsync(_notifier, _logger, agentId, ct);

        // Every free-text field is sanitized before logging because hostnames, baseline names and
        // user names come from outside input.
        _logger.LogInformation(
            "Agent {Hostname}: BIOS remediation sent ({Count} attribute(s), baseline {Baseline}) by {User}",
            BiosReportHandler.Sanitize(agent.Hostname), drifted.Count,
            BiosReportHandler.Sanitize(agent.Baseline?.Name), BiosReportHandler.Sanitize(requestedBy));

        // The count returned is the number of attributes sent, not the number applied. The outcome
        // arrives later as apply.result.
        return new BiosRemediateResult(BiosRemediateOutcome.Sent, drifted.Count);
    }
}

/// <summary>
/// Writes the result of a remediation back on to the agent: the per-attribute outcome. It
/// subscribes to <see cref="ModuleMessageReceivedEvent"/> and acts only on this module's
/// <c>apply.result</c> messages.
/// </summary>
public sealed class BiosApplyResultHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IBiosRemediationStore _store;
    private readonly IBiosSender _sender;
    private readonly IAuditProvider _audit;
    private readonly IModuleHost _host;
    private readonly ILogger<BiosApplyResultHandler> _logger;
    private readonly IModuleAgentNotifier? _notifier;

    public BiosApplyResultHandler(IBiosRemediationStore store, IBiosSender sender, IAuditProvider audit,
        IModuleHost host, ILogger<BiosApplyResultHandler> logger, IModuleAgentNotifier? notifier = null)
    {
        _store = store; _sender = sender; _audit = audit; _host = host; _logger = logger;
        _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        // Every module's messages reach this handler, so anything not for "bios" is dropped first.
        if (!string.Equals(e.Message.ModuleId, "bios", StringComparison.OrdinalIgnoreCase))
            return;

        var type = e.Message.Type ?? "";
        // Both "bios.apply.result" and "apply.result" are accepted. The prefix is stripped
        // case-insensitively, but the remaining type must match exactly.
        if (type.StartsWith("bios.", StringComparison.OrdinalIgnoreCase)) type = type[5..];
        if (!string.Equals(type, "apply.result", StringComparison.Ordinal)) return;

        // Resolve the agent only for a readable log line; the result itself is tied to the
        // connection that sent it, so there is no stronger identity to check.
        var hostname = (await _host.GetAgentsAsync(new[] { e.AgentId }, ct))
            .FirstOrDefault()?.Hostname ?? e.AgentId.ToString();

        // A payload that is absent, not JSON, or deserializes to null is treated the same way: it
        // is logged and ignored, and nothing is recorded or audited.
        BiosApplyResult? result;
        try
        {
            result = e.Message.JsonPayload is { } p
                ? JsonSerializer.Deserialize<BiosApplyResult>(p, BiosWire.Json) : null;
        }
        catch (JsonException)
        {
            result = null;
        }
        if (result is null)
        {
            _logger.LogWarning("Agent {Hostname}: malformed BIOS apply.result ignored",
                BiosReportHandler.Sanitize(hostname));
            return;
        }

        // The result is stored with the event's timestamp, not the handling time, so a delayed
        // handler does not shift when the run happened.
        await _store.RecordResultAsync(e.AgentId, result, e.OccurredAt, ct);
        await BiosRemediationAudit.WriteAsync(_audit, _logger,
            BiosRemediationAudit.Result(e.AgentId, hostname, result), ct);
        await BiosRemediationAudit.NotifyAsync(_notifier, _logger, e.AgentId, ct);

        // A run that changed an attribute: confirm the before/after by reading the settings
        // back instead of assuming. A value the firmware still disagrees with is reported as
        // drift like any other.
        if (result.Settings?.Any(s => s.Outcome == BiosApplyOutcome.Applied) == true)
            await _sender.RequestCollectAsync(e.AgentId, ct);
    }
}

/// <summary>Audit rows for the remediation flow. No password in any row, and the fields are sanitized.</summary>
internal static class BiosRemediationAudit
{
    /// <summary>
    /// The metadata lists from/to for the agent's currently drifted settings, read again from the
    /// agent. The description counts the settings list that was passed in.
    /// </summary>
    public static AuditEvent Requested(BiosAgentCompliance agent, IReadOnlyList<BiosApplySetting> settings,
        string? credentialName, string? user) => new()
    {
        Username = user, Success = true,
        EventType = "bios.remediation-requested",
        Severity = AuditSeverity.Warning,
        AgentId = agent.AgentId, AgentHostname = agent.Hostname,
        Action = "Remediate", ResourceType = "Agent", ResourceId = agent.AgentId.ToString(),
        Description = $"Sent {settings.Count} drifted BIOS attribute(s) of baseline '{BiosReportHandler.Sanitize(agent.Baseline?.Name)}' "
                      + $"to '{BiosReportHandler.Sanitize(agent.Hostname)}'"
                      + (credentialName is not null
                          ? $" with the BIOS password credential '{BiosReportHandler.Sanitize(credentialName)}'."
                          : " with no BIOS password.")
                      + " Changes take effect at the machine's next restart.",
        Metadata = JsonSerializer.Serialize(new
        {
            agent.AgentId, baselineId = agent.Baseline?.Id, baseline = agent.Baseline?.Name,
            credential = credentialName,
            settings = agent.Settings.Where(s => s.State == BiosSettingState.Drifted)
                                     .Select(s => new { s.Name, from = s.Current, to = s.Desired }),
        }),
    };

    /// <summary>
    /// A result with no settings list counts as zero attributes, for example "0 failed". It is a
    /// success only when nothing failed and the agent reported no error.
    /// </summary>
    public static AuditEvent Result(Guid agentId, string? hostname, BiosApplyResult result)
    {
        var settings = result.Settings ?? Array.Empty<BiosSettingApplyResult>();
        var failed = settings.Count(r => r.Outcome == BiosApplyOutcome.Failed);
        var success = failed == 0 && result.Error is null;
        return new AuditEvent
        {
            Username = "system", Success = success,
            EventType = "bios.remediation-result",
            Severity = success ? AuditSeverity.Information : AuditSeverity.Warning,
            AgentId = agentId, AgentHostname = hostname,
            Action = "RemediateResult", ResourceType = "Agent", ResourceId = agentId.ToString(),
            ErrorMessage = success ? null : result.Error ?? $"{failed} attribute(s) failed.",
            Description = $"BIOS remediation on '{BiosReportHandler.Sanitize(hostname)}': "
                          + string.Join(", ", settings.GroupBy(r => r.Outcome)
                              .Select(g => $"{g.Count()} {g.Key}"))
                          + (result.BitLockerSuspended ? "; BitLocker suspended for one restart" : "")
                          + (result.Error is null ? "." : ". " + BiosReportHandler.Sanitize(result.Error)),
            Metadata = JsonSerializer.Serialize(new
            {
                agentId, result.Vendor, bitLockerSuspended = result.BitLockerSuspended,
                error = result.Error,
                settings = settings.Select(r => new { r.Name, outcome = r.Outcome.ToString(), r.ReturnCode, r.Message }),
            }),
        };
    }

    public static async Task WriteAsync(IAuditProvider audit, ILogger logger, AuditEvent row, CancellationToken ct)
    {
        // An audit failure is logged rather than thrown, so a remediation already sent is not
        // reported to the caller as failed. Cancellation still propagates.
        try { await audit.LogAsync(row, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { logger.LogError(ex, "BIOS: the {EventType} audit row could not be written", row.EventType); }
    }

    public static async Task NotifyAsync(IModuleAgentNotifier? notifier, ILogger logger, Guid agentId, CancellationToken ct)
    {
        // The notifier is optional. Without one, open screens are simply not refreshed.
        if (notifier is null) return;
        try { await notifier.NotifyAsync(agentId, "bios", ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { logger.LogWarning(ex, "BIOS: the open BIOS screens could not be told about a remediation"); }
    }
}
