/*
 * Handles an agent's power status result. The message is matched by module and bare type, the
 * hostname is resolved for logs, and the JSON payload is parsed into a PowerStatus. Each setting
 * goes through PowerIngest.Value, which drops unknown keys and drops the DC value when there is no
 * battery. The reading is then saved and open tabs are notified. A non-empty cleaned error adds a
 * warning and an audit row.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Power;

/// <summary>
/// Persists the reported scheme and settings the agent read (<c>power.status.result</c>), notifies open agent
/// tabs, and audits a failed read.
/// </summary>
public sealed class PowerStatusResultHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IPowerReportedStateStore _store;
    private readonly IAuditProvider _audit;
    private readonly IModuleHost _host;
    private readonly ILogger<PowerStatusResultHandler> _logger;
    private readonly IModuleAgentNotifier? _notifier;

    // The notifier is optional; without it no open tab is told to re-read.
    public PowerStatusResultHandler(
        IPowerReportedStateStore store,
        IAuditProvider audit,
        IModuleHost host,
        ILogger<PowerStatusResultHandler> logger,
        IModuleAgentNotifier? notifier = null)
    {
        _store = store;
        _audit = audit;
        _host = host;
        _logger = logger;
        _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        // Module id "power" (any case) must match, and the type may be "status.result" or
        // "power.status.result"; any other message is left alone.
        if (!PowerIngest.Is(e, "status.result")) return;

        // Resolved before parsing so even the malformed-payload warning names the host; a failed
        // or empty lookup falls back to the agent id.
        var host = await PowerIngest.HostnameAsync(_host, e.AgentId, ct);
        var status = PowerIngest.Parse<PowerStatus>(e.Message.JsonPayload);
        if (status is null)
        {
            _logger.LogWarning("Agent {Hostname}: malformed power status.result ignored", host);
            return;
        }

        // Sanitized and capped at 500 characters; an empty result becomes null, which later
        // selects the success branch.
        var error = PowerIngest.Clean(status.Error);

        // Persist the reading even when the agent reported an error, so the failed state is visible.
        var settings = (status.Settings ?? [])
            .Select(s => PowerIngest.Value(s.Key, s.Ac, s.Dc, Outcome(s.Availability), status.HasBattery, e.OccurredAt))
            .OfType<PowerReportedValue>()
            .ToList();
        // The cleaned error is stored with the settings, and a null Settings list is saved as an
        // empty one.
        await _store.SaveAsync(new PowerReportedState(
            e.AgentId, status.ActiveScheme, PowerSchemes.NameOf(status.ActiveScheme),
            status.HasBattery, e.OccurredAt, error, settings), ct);

        // Runs after the save so a tab that re-reads sees the new state; notifier failures are
        // only logged, but cancellation still throws.
        await PowerIngest.NotifyAsync(_notifier, _logger, e.AgentId, ct);
        if (error is null)
            _logger.LogInformation("Agent {Hostname}: power configuration reported ({Count} settings, scheme {Scheme})",
                host, settings.Count, PowerSchemes.NameOf(status.ActiveScheme) ?? status.ActiveScheme?.ToString() ?? "unknown");
        else
        {
            _logger.LogWarning("Agent {Hostname}: power configuration could not be read ({Error})", host, error);
            // Only failed reads are audited, and a failed audit write is logged rather than
            // thrown, so the saved state stands.
            await PowerIngest.AuditAsync(_audit, _logger, new AuditEvent
            {
                EventType = "power.status-failed",
                Severity = AuditSeverity.Error,
                Username = "system",
                Success = false,
                AgentId = e.AgentId,
                AgentHostname = host,
                Action = "StatusResult",
                ResourceType = "Agent",
                ResourceId = e.AgentId.ToString(),
                Description = $"'{host}' could not report its power configuration: {error}",
                ErrorMessage = error,
                Metadata = JsonSerializer.Serialize(new { AgentId = e.AgentId, Settings = settings.Count, Error = error })
            }, ct);
        }
    }

    /// <summary>Maps the agent's availability onto the stored outcome; anything else counts as reported.</summary>
    private static PowerReportedOutcome Outcome(PowerSettingAvailability availability) => availability switch
    {
        PowerSettingAvailability.NotCapable => PowerReportedOutcome.NotCapable,
        PowerSettingAvailability.PolicyManaged => PowerReportedOutcome.PolicyManaged,
        _ => PowerReportedOutcome.Reported
    };
}
