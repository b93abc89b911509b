/*
 * Sends power status and apply requests to agents and audits each apply that is delivered. Every
 * public entry point first checks whether the module is blocked. The apply path then checks the
 * enforcement switch, resolves the agent's policy and builds the wire request. It sends only when
 * at least one setting is managed, and it audits only a delivered send, through a best-effort
 * writer. The bulk path runs the block and enforcement checks once and then calls the single-agent
 * apply for each connected agent, tallying the outcomes.
 */
namespace Obmelor.Module.Power;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Services;
using Microsoft.Extensions.Logging;

/// <summary>
/// Blocked is set only when a bulk run stops before any agent is tried (NotLicensed or
/// EnforcementOff); both counts are then zero.
/// </summary>
public sealed record PowerApplySummary(int Sent, int Skipped, PowerSendOutcome? Blocked = null);

public sealed class PowerSender : IPowerSender
{
    private readonly IModuleMessageSender _messages;

    private readonly IModuleHost _host;

    private readonly IPowerSettingsStore _settings;

    private readonly IPowerPolicyResolver _resolver;

    private readonly IAuditProvider _audit;

    private readonly ILogger<PowerSender> _logger;

    /// <summary>
    /// Optional; when absent, the apply request is built with a null translator instead of a
    /// localizer lookup.
    /// </summary>
    private readonly ILocalizationService? _localizer;

    public PowerSender(
        IModuleMessageSender messages,
        IModuleHost host,
        IPowerSettingsStore settings,
        IPowerPolicyResolver resolver,
        IAuditProvider audit,
        ILogger<PowerSender> logger,
        ILocalizationService? localizer = null)
    {
        _localizer = localizer;
        _messages = messages;
        _host = host;
        _settings = settings;
        _resolver = resolver;
        _audit = audit;
        _logger = logger;
    }

    public async Task<PowerSendOutcome> SendStatusAsync(Guid agentId, CancellationToken ct)
    {
        // The block check comes before any store or resolver access, so a blocked module does no
        // further work.
        if (_host.IsModuleBlocked("power"))
        {
            return PowerSendOutcome.NotLicensed;
        }

        // A status request ignores the enforcement switch and policy resolution; a false result
        // from the message sender maps to NotConnected.
        return await SendAsync(agentId, "status", PowerWire.StatusRequest(), ct)
            ? PowerSendOutcome.Sent
            : PowerSendOutcome.NotConnected;
    }

    public async Task<PowerSendOutcome> SendApplyAsync(Guid agentId, string? requestedBy, CancellationToken ct)
    {
        if (_host.IsModuleBlocked("power"))
        {
            return PowerSendOutcome.NotLicensed;
        }

        // The enforcement switch gates the send.
        var settings = await _settings.GetAsync(ct).ConfigureAwait(false);
        if (!settings.EnforcementEnabled)
        {
            return PowerSendOutcome.EnforcementOff;
        }

        // Resolve this agent's policy at send time.
        var effective = await _resolver.ResolveAsync(agentId, ct).ConfigureAwait(false);
        var policy = effective.Policy;
        // A null policy means no assignment resolved for this agent, so nothing is sent or
        // audited.
        if (policy is null)
        {
            return PowerSendOutcome.NotManaged;
        }

        // The send carries the policy's values, name and id.
        var request = PowerWire.ApplyRequest(
            policy.Values,
            scheme: null,
            policyName: policy.Name,
            policyId: policy.Id,
            _localizer is null ? null : key => _localizer[key]);

        // A policy that manages no setting is not sent.
        if (request.Settings is not { Count: > 0 })
        {
            return PowerSendOutcome.NothingManaged;
        }

        bool sent = await SendAsync(agentId, "apply", request, ct).ConfigureAwait(false);
        // An undelivered send is reported as NotConnected with no retry and no audit row.
        var send = sent ? PowerSendOutcome.Sent : PowerSendOutcome.NotConnected;

        // Only a delivered send is audited, with the assignment matched at send time.
        if (sent)
        {
            // The audit uses the assignment matched in the same resolution that produced the
            // policy. The setting count is non-null here because of the earlier Count > 0 check.
            await AuditAsync(
                PowerApplyAudit.Requested(
                    agentId, policy, effective.MatchedAssignment, request.Settings!.Count, requestedBy),
                ct).ConfigureAwait(false);
        }

        return send;
    }

    public async Task<PowerApplySummary> ApplyToConnectedAgentsAsync(string? requestedBy, CancellationToken ct)
    {
        if (_host.IsModuleBlocked("power"))
        {
            return new PowerApplySummary(0, 0, PowerSendOutcome.NotLicensed);
        }

        // Sends the apply to every currently connected agent.
        var settings = await _settings.GetAsync(ct).ConfigureAwait(false);
        // Checking here lets a disabled switch report Blocked instead of counting every agent as
        // skipped. SendApplyAsync checks again for each agent, so a switch turned off mid-run
        // turns the remaining agents into skips.
        if (!settings.EnforcementEnabled)
        {
            return new PowerApplySummary(0, 0, PowerSendOutcome.EnforcementOff);
        }

        int sent = 0;
        int skipped = 0;
        foreach (var agentId in _host.GetConnectedAgentIds())
        {
            // Any outcome other than Sent counts as skipped. For example, 5 connected agents with
            // 3 delivered, 1 unmanaged and 1 not connected give Sent 3 and Skipped 2. Agents are
            // processed one at a time.
            if (await SendApplyAsync(agentId, requestedBy, ct).ConfigureAwait(false) == PowerSendOutcome.Sent)
            {
                sent++;
            }
            else
            {
                skipped++;
            }
        }

        // Total is the number of connected agent ids that were iterated.
        _logger.LogInformation(
            "Power: apply sent to {Sent} of {Total} connected agents", sent, sent + skipped);
        return new PowerApplySummary(sent, skipped);
    }

    /// <summary>Serializes a power payload and sends it to the agent.</summary>
    private Task<bool> SendAsync<T>(Guid agentId, string type, T payload, CancellationToken ct)
        => _messages.SendToAgentAsync(
            agentId,
            new ModuleMessage(
                "power",
                type,
                Guid.NewGuid().ToString(),
                JsonSerializer.Serialize(payload, PowerWire.Json)),
            ct);

    /// <summary>One audit row; the write is best-effort — a failed audit write must not undo the
    /// send or abort a bulk apply.</summary>
    private async Task AuditAsync(AuditEvent row, CancellationToken ct)
    {
        // The filter lets cancellation propagate, so a cancelled bulk apply still stops. Any other
        // failure is only logged, and the send it follows still counts as sent.
        try
        {
            await _audit.LogAsync(row, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Power: the {EventType} audit row could not be written", row.EventType);
        }
    }
}
