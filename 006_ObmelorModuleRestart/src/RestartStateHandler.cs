/*
 * Takes "state" messages from the restart module, deserializes them into a RestartStateReport and
 * hands them to the store. When the store reports a change, it logs it and, for a suspended report
 * with an audit provider present, writes an audit row. After any accepted report it notifies open
 * agent tabs if a notifier exists. Hostname lookup, auditing and notification catch their own
 * failures other than cancellation, so none of them undoes the save. A payload that does not
 * deserialize is logged and dropped.
 */
using System.Text.Json;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// Files an agent's restart state reports into this module's store.
/// </summary>
public sealed class RestartStateHandler(IRestartAgentStateStore store, IModuleHost host,
    ILogger<RestartStateHandler> logger, IModuleAgentNotifier? notifier = null,
    IAuditProvider? audit = null)
    : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        // The module id matches case-insensitively, the type only exactly; all other messages are
        // ignored.
        if (!string.Equals(e.Message.ModuleId, "restart", StringComparison.OrdinalIgnoreCase) || e.Message.Type != "state")
        {
            return;
        }
        RestartStateReport? report;
        try
        {
            // A JSON syntax error and a literal "null" payload both reach the malformed branch
            // below.
            report = JsonSerializer.Deserialize<RestartStateReport>(e.Message.JsonPayload, RestartWire.Json);
        }
        catch (JsonException)
        {
            report = null;
        }
        if (report is null)
        {
            string who = await HostnameAsync(e.AgentId, ct);
            logger.LogWarning("Agent {Hostname}: malformed restart state ignored", who);
            return;
        }
        // The save is not wrapped, so a store failure propagates to the caller.
        var changed = await store.SaveAsync(e.AgentId, report, ct);
        if (changed)
        {
            var who = await HostnameAsync(e.AgentId, ct);
            logger.LogInformation("Agent {Hostname}: restart state {State} ({Reasons})", who, report.State, string.Join(',', report.Reasons));
        }
        if (changed && report.Suspended && audit is not null)
        {
            await AuditSuspendAsync(e.AgentId, report, ct);
        }
        // Tells the open agent tabs that a new state has landed.
        if (notifier is not null)
        {
            // Runs for every accepted report, changed or not. Notification failures are logged and
            // swallowed, while cancellation still propagates.
            try
            {
                await notifier.NotifyAsync(e.AgentId, "restart", ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Restart: the open agent tabs could not be told the state landed");
            }
        }
    }

    /// <summary>
    /// Puts "BitLocker was suspended on this device" into the tenant's audit
    /// log for a changed report that carries it.
    /// </summary>
    /// <remarks>
    /// Runs only when the store reported a change, so a report that repeats
    /// the same state writes no second row.
    /// </remarks>
    private async Task AuditSuspendAsync(Guid agentId, RestartStateReport report, CancellationToken ct)
    {
        // The lookup sits outside the try because HostnameAsync already falls back instead of
        // throwing.
        var hostname = await HostnameAsync(agentId, ct);
        try
        {
            await audit!.LogAsync(new AuditEvent
            {
                EventType = "restart.bitlocker-suspended",
                Severity = AuditSeverity.Warning,
                Username = "system:restart-policy",
                AgentId = agentId,
                AgentHostname = hostname,
                ResourceType = "RestartPolicy",
                ResourceId = agentId.ToString(),
                Action = "SuspendBitLocker",
                Description = $"'{hostname}' suspended BitLocker on its OS volume for one restart (unattended pre-boot opt-in); "
                    + $"protection resumes after that boot. Reasons: {string.Join(',', report.Reasons)}.",
                Metadata = System.Text.Json.JsonSerializer.Serialize(new
                {
                    protector = report.PrebootProtector.ToString(),
                    pendingSince = report.PendingSince,
                    reportedAt = report.ReportedAt
                }),
                Success = true
            }, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Only the exception type name is logged, not its message.
            logger.LogError("Restart: the {EventType} audit row could not be written ({Error})",
                "restart.bitlocker-suspended", e.GetType().Name);
        }
    }

    private async Task<string> HostnameAsync(Guid agentId, CancellationToken ct)
    {
        try
        {
            var agent = (await host.GetAgentsAsync([agentId], ct)).FirstOrDefault();
            // The hostname is cleaned like stored text, and a missing, blank or failed lookup
            // falls back to the agent id's text.
            return RestartAgentStateStore.Clean(agent?.Hostname) ?? agentId.ToString();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return agentId.ToString();
        }
    }
}
