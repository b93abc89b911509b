using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Obmelor.Module.Restart;

/// <summary>
/// Answers a restarting agent's request for its escrowed FileVault recovery key. The reply goes
/// to the connection that asked for it. The key is released only when the request names the
/// agent's current effective policy, that policy has the unattended-restart opt-in enabled,
/// enforcement is on and the agent is not reported as not held. Otherwise the reply carries the
/// refusal reason.
///
/// Every request is audited at the platform. A release whose audit entry cannot be written is
/// withheld.
/// </summary>
public sealed class RestartUnlockHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IRestartPolicyResolver _resolver;
    private readonly IRestartSettingsStore _settings;
    private readonly IRestartAgentStateStore _states;
    private readonly IRestartUnlockKeys _keys;
    private readonly IModuleMessageSender _sender;
    private readonly IModuleHost _host;
    private readonly IAuditProvider _audit;
    private readonly ILogger<RestartUnlockHandler> _logger;
    private readonly Func<DateTimeOffset> _now;

    public RestartUnlockHandler(
        IRestartPolicyResolver resolver,
        IRestartSettingsStore settings,
        IRestartAgentStateStore states,
        IRestartUnlockKeys keys,
        IModuleMessageSender sender,
        IModuleHost host,
        IAuditProvider audit,
        ILogger<RestartUnlockHandler> logger,
        Func<DateTimeOffset>? now = null)
    {
        _resolver = resolver;
        _settings = settings;
        _states = states;
        _keys = keys;
        _sender = sender;
        _host = host;
        _audit = audit;
        _logger = logger;
        // Time source for the hand-out stamp; when none is supplied, the local clock is used.
        _now = now ?? (() => DateTimeOffset.Now);
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        // Only "unlock-request" messages of the restart module are handled here; the module id is
        // matched case-insensitively, the message type exactly.
        if (!"restart".Equals(e.Message.ModuleId, StringComparison.OrdinalIgnoreCase)
            || e.Message.Type != "unlock-request")
            return;

        // While the module is suspended the request is dropped silently: the key must not
        // leave the server.
        if (_host.IsModuleBlocked("restart"))
            return;

        // A malformed request is logged and ignored.
        RestartUnlockRequest? request;
        // Both a JSON error and a literal "null" payload leave the request null, so they share the
        // one malformed path below.
        try { request = JsonSerializer.Deserialize<RestartUnlockRequest>(e.Message.JsonPayload, RestartWire.Json); }
        catch (JsonException) { request = null; }
        if (request is null)
        {
            _logger.LogWarning("Restart: a malformed unlock-request was ignored");
            return;
        }

        // Resolved before the checks so that refusals are audited with a hostname too; this never
        // throws except on cancellation and falls back to the agent id.
        var hostname = await HostnameAsync(e.AgentId, ct);

        // The effective policy of the requesting agent; an agent without one is refused.
        var resolved = await _resolver.ResolveManyAsync(new[] { e.AgentId }, ct);
        var policy = resolved.GetValueOrDefault(e.AgentId)?.Policy;

        // Authorization before disclosure: the first failing check is the refusal reason.
        string? refusal = null;
        // A missing policy or one whose id differs from the id the agent asked under is one case:
        // the agent's view of its policy is stale.
        if (policy is null || policy.Id != request.PolicyId)
            refusal = "PolicyChanged";
        else if (!policy.AllowUnattendedPrebootRestart)
            refusal = "OptInOff";
        else if ((await _settings.GetAsync(ct)).EnforcementEnabled is false)
            refusal = "EnforcementOff";
        else
        {
            // An agent whose state reports it as not held is refused.
            var state = await _states.GetAsync(e.AgentId, ct);
            // Only an explicit false refuses; a missing state or a null Held passes this check.
            if (state?.Held == false)
                refusal = "NotHeld";
        }

        // The key is read only once every check has passed.
        string? key = null, escrowedAt = null;
        // The key store can refuse too (for example, no key escrowed), and its reason then becomes
        // the refusal.
        if (refusal is null)
            (key, escrowedAt, refusal) = await _keys.ReadAsync(e.AgentId, ct);

        // Every request is audited at the platform; a release that cannot be audited is
        // withheld rather than handed out.
        var audited = await TryWriteAsync(Row(e.AgentId, hostname, policy, request, escrowedAt, refusal), ct);
        // A refusal is returned even if its audit row failed; only a release depends on the audit
        // write.
        if (refusal is null && !audited)
        {
            _logger.LogError(
                "Agent {Hostname}: FileVault key for the unattended restart WITHHELD - the audit entry could not be written",
                hostname);
            refusal = "AuditFailed";
            key = null;
        }

        // The reply carries either the key or the refusal reason.
        var payload = JsonSerializer.Serialize(
            refusal is not null ? new RestartUnlock { Error = refusal } : new RestartUnlock { Key = key },
            RestartWire.Json);
        // Drops this method's reference to the key once it is in the payload.
        key = null;

        var delivered = await _sender.SendToAgentAsync(
            e.AgentId,
            new ModuleMessage("restart", "unlock", e.Message.CorrelationId, payload),
            ct);

        // A delivered key is recorded as sent; the rotation after the restart relies on it.
        if (refusal is null && delivered)
            await _states.SetUnlockSentAsync(e.AgentId, _now(), ct);

        // Logged at Warning for every outcome, since each request concerns a disk-encryption key.
        _logger.LogWarning(
            "Agent {Hostname}: unattended-restart key request for policy {PolicyId}: {Outcome}",
            hostname, request.PolicyId, refusal ?? (delivered ? "key sent" : "not sent (agent offline)"));
    }

    /// <summary>
    /// Builds one row for both outcomes; policy is dereferenced with ! only on the success branch,
    /// where the checks above guarantee it is non-null.
    /// </summary>
    private static AuditEvent Row(Guid agentId, string hostname, RestartPolicyRecord? policy,
        RestartUnlockRequest request, string? escrowedAt, string? error)
        => new()
        {
            EventType = "restart.filevault-key-sent",
            Severity = AuditSeverity.Warning,
            Username = "system:restart-policy",
            AgentId = agentId,
            AgentHostname = hostname,
            ResourceType = "RestartPolicy",
            ResourceId = request.PolicyId.ToString(),
            Action = "SendFileVaultKey",
            Description = error is not null
                ? $"Refused to send the escrowed FileVault recovery key to '{hostname}' for policy #{request.PolicyId}: {error}."
                : $"Sent the escrowed FileVault recovery key (escrowed {escrowedAt}) to '{hostname}' for one unattended restart under policy " +
                  $"'{RestartAudit.OneLine(policy!.Name, 100)}' (#{policy.Id}); the opt-in was enabled by {RestartAudit.OneLine(policy.UnattendedEnabledBy ?? "unknown", 100)}.",
            Metadata = JsonSerializer.Serialize(new
            {
                request.PolicyId,
                request.Revision,
                PolicyName = policy?.Name,
                OptInEnabledBy = policy?.UnattendedEnabledBy,
                EscrowedAt = escrowedAt,
                Outcome = error ?? "Sent",
            }),
            Success = error is null,
            ErrorMessage = error,
        };

    /// <summary>
    /// Writes the platform audit row. A failure is logged and reported as <c>false</c>;
    /// cancellation propagates.
    /// </summary>
    private async Task<bool> TryWriteAsync(AuditEvent row, CancellationToken ct)
    {
        try
        {
            await _audit.LogAsync(row, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError("Restart: the {EventType} audit row could not be written ({Error})", row.EventType, ex.GetType().Name);
            return false;
        }
    }

    private async Task<string> HostnameAsync(Guid agentId, CancellationToken ct)
    {
        try
        {
            // Any lookup failure other than cancellation yields the agent id as the name.
            var agents = await _host.GetAgentsAsync(new[] { agentId }, ct);
            return RestartAgentStateStore.Clean(agents.FirstOrDefault()?.Hostname) ?? agentId.ToString();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return agentId.ToString(); }
    }
}
