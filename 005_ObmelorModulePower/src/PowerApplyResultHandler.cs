/*
 * Handles power "apply-result" messages from agents. Each message is parsed, the reported state is
 * saved for the agent, the notifier is called, and an audit event is raised if any setting drifted
 * or failed or the apply reported an error. Messages of any other kind, and payloads that fail to
 * parse, end the call before anything is saved.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Obmelor.Module.Power;

/// <summary>
/// The notifier is optional and defaults to null. It is passed to PowerIngest.NotifyAsync as given.
/// </summary>
public sealed class PowerApplyResultHandler(
    IPowerReportedStateStore store,
    IAuditProvider audit,
    IModuleHost host,
    ILogger<PowerApplyResultHandler> logger,
    IModuleAgentNotifier? notifier = null) : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        if (!PowerIngest.Is(e, "apply-result"))
        {
            return;
        }

        var hostname = await PowerIngest.HostnameAsync(host, e.AgentId, ct);
        var result = PowerIngest.Parse<PowerApplyResult>(e.Message.JsonPayload);
        // A payload that does not parse leaves the stored state unchanged. Only a warning is
        // logged.
        if (result is null)
        {
            logger.LogWarning("Agent {Hostname}: malformed power apply-result ignored", hostname);
            return;
        }

        var error = PowerIngest.Clean(result.Error);
        // A missing Settings list counts as empty, so both counts below become zero.
        var reported = result.Settings ?? [];
        // Entries for which PowerIngest.Value yields no PowerReportedValue are dropped by OfType.
        // So settings.Count can be less than reported.Count.
        var settings = reported
            .Select(s => PowerIngest.Value(
                s.Key, s.ActualAc, s.ActualDc, Outcome(s.Outcome),
                result.HasBattery, e.OccurredAt))
            .OfType<PowerReportedValue>()
            .ToList();

        await store.SaveAsync(new PowerReportedState(
            e.AgentId,
            result.ActiveScheme,
            PowerSchemes.NameOf(result.ActiveScheme),
            result.HasBattery,
            e.OccurredAt,
            error,
            settings), ct);

        await PowerIngest.NotifyAsync(notifier, logger, e.AgentId, ct);

        // Only Drift and Failed count as not landed. NotCapable, PolicyManaged and Skipped
        // settings are not treated as problems.
        var gone = reported
            .Where(s => s.Outcome is PowerApplyOutcome.Drift or PowerApplyOutcome.Failed)
            .ToList();
        // Success needs both no unsettled settings and no cleaned error. For example, 5 settings
        // with one Drift and no error log "1 of 5" and are audited.
        if (gone.Count == 0 && error is null)
        {
            logger.LogInformation(
                "Agent {Hostname}: power apply landed on all {Count} settings",
                hostname, settings.Count);
            return;
        }

        // The incomplete message counts against reported.Count, the raw list, not the filtered
        // settings.
        logger.LogWarning(
            "Agent {Hostname}: power apply incomplete - {Problems} of {Count} settings did not land{Error}",
            hostname, gone.Count, reported.Count,
            error is null ? "" : $" ({error})");

        // When there is no apply error, ErrorMessage falls back to the "N of M settings" text.
        await PowerIngest.AuditAsync(audit, logger, new AuditEvent
        {
            EventType = "power.apply-incomplete",
            Severity = AuditSeverity.Warning,
            Username = "system",
            Success = false,
            AgentId = e.AgentId,
            AgentHostname = hostname,
            Action = "ApplyResult",
            ResourceType = "Agent",
            ResourceId = e.AgentId.ToString(),
            Description =
                $"A power apply on '{hostname}' did not fully land: " +
                string.Join(", ", gone.Select(p => $"{p.Key} ({p.Outcome})")) +
                (error is null ? "." : ". " + error),
            ErrorMessage = error ?? $"{gone.Count} of {reported.Count} settings did not land.",
            Metadata = JsonSerializer.Serialize(new
            {
                agentId = e.AgentId,
                settingsTotal = reported.Count,
                applyError = error,
                unsettled = gone.Select(p => new
                {
                    p.Key,
                    outcome = p.Outcome.ToString(),
                    p.RequestedAc,
                    p.RequestedDc,
                    p.ActualAc,
                    p.ActualDc,
                    Error = PowerIngest.Clean(p.Error)
                })
            })
        }, ct);
    }

    /// <summary>
    /// Named apply outcomes map to reported outcomes of the same name. Every other value, Failed
    /// included, maps to Failed.
    /// </summary>
    private static PowerReportedOutcome Outcome(PowerApplyOutcome outcome) => outcome switch
    {
        PowerApplyOutcome.Applied => PowerReportedOutcome.Applied,
        PowerApplyOutcome.Drift => PowerReportedOutcome.Drift,
        PowerApplyOutcome.NotCapable => PowerReportedOutcome.NotCapable,
        PowerApplyOutcome.PolicyManaged => PowerReportedOutcome.PolicyManaged,
        PowerApplyOutcome.Skipped => PowerReportedOutcome.Skipped,
        _ => PowerReportedOutcome.Failed
    };
}
