using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Sends <c>bitlocker/protect</c> and follows the operation: AwaitingEscrow until the operating-system volume's
/// recovery key is escrowed after the start, Protecting until the status shows protection On, then Done; an
/// operation that stands still for <see cref="BitlockerProtectFlow.StaleAfter"/> has Failed, and the automatic
/// path waits longer after each failure.
/// </summary>
public sealed class BitlockerProtectAndManage : IBitlockerProtectAndManage
{
    private readonly IModuleHost _host;
    private readonly IBitlockerPolicyResolver _resolver;
    private readonly IBitlockerPolicyStore _policies;
    private readonly IBitlockerSettingsStore _settings;
    private readonly IBitlockerVolumeStore _volumes;
    private readonly IBitlockerRecoveryKeyStore _keys;
    private readonly IBitlockerProtectOpStore _ops;
    private readonly IModuleMessageSender _sender;
    private readonly IAuditProvider _audit;
    private readonly ILogger<BitlockerProtectAndManage> _logger;
    private readonly IServiceScopeFactory _scopes;
    private readonly IModuleAgentNotifier? _notifier;

    public BitlockerProtectAndManage(IModuleHost host, IBitlockerPolicyResolver resolver, IBitlockerPolicyStore policies,
        IBitlockerSettingsStore settings, IBitlockerVolumeStore volumes, IBitlockerRecoveryKeyStore keys, IBitlockerProtectOpStore ops,
        IBitlockerEnforcement enforcement, IModuleMessageSender sender, BitlockerEscrowSignals signals, IAuditProvider audit,
        ILogger<BitlockerProtectAndManage> logger, IServiceScopeFactory scopes, IModuleAgentNotifier? notifier)
    {
        _host = host;
        _resolver = resolver;
        _policies = policies;
        _settings = settings;
        _volumes = volumes;
        _keys = keys;
        _ops = ops;
        _sender = sender;
        _audit = audit;
        _logger = logger;
        _scopes = scopes;
        _notifier = notifier;
    }

    /// <summary>How many automatic operations may run at once.</summary>
    public int MaxAutoConcurrent { get; set; } = 5;

    public async Task<BitlockerProtectPlan> PlanAsync(Guid agentId, CancellationToken ct)
    {
        var windows = await BitlockerProtectFlow.IsWindowsAsync(_host, agentId, ct);
        var effective = await _resolver.ResolveAsync(agentId, ct);
        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        var op = await _ops.GetAsync(agentId, ct);
        return new BitlockerProtectPlan(windows, effective.Policy?.Name ?? "",
            (await _policies.GetPoliciesAsync(ct)).Where(p => p.Enabled).ToList(),
            BitlockerProtectFlow.Blocker(BitlockerProtectOp.ProtectKind, windows, volumes, effective.Policy, op), op);
    }

    public Task<BitlockerProtectResult> ProtectAsync(Guid agentId, BitlockerProtectRequest request, string user, CancellationToken ct) =>
        StartAsync(agentId, request.PolicyId, user, auto: false, ct);

    public async Task<int> RunAutoAsync(CancellationToken ct)
    {
        if (_host.IsModuleBlocked("bitlocker"))
            return 0;
        var now = DateTime.Now;
        var running = 0;
        foreach (var op in await _ops.GetRunningAsync(BitlockerProtectOp.ProtectKind, ct))
            if ((await AdvanceAsync(op, now, ct)).Running)
                running++;
        if (!(await _settings.GetAsync(ct)).EnforcementEnabled)
            return 0;

        var started = 0;
        var connected = _host.GetConnectedAgentIds().Distinct().ToList();
        var effective = await _resolver.ResolveManyAsync(connected, ct);
        foreach (var agentId in connected)
        {
            if (running + started >= MaxAutoConcurrent)
                break;
            if (effective.GetValueOrDefault(agentId) is not { Mode: BitlockerEffectiveMode.Encrypt, Policy.AutoProtect: true }
                || (await _ops.GetAsync(agentId, ct))?.NextAutoAt > now)
                continue;
            if ((await StartAsync(agentId, null, "auto", auto: true, ct)).Outcome == BitlockerProtectOutcome.Started)
                started++;
        }
        return started;
    }

    private async Task<BitlockerProtectResult> StartAsync(Guid agentId, long? policyId, string user, bool auto, CancellationToken ct)
    {
        if (_host.IsModuleBlocked("bitlocker"))
            return new BitlockerProtectResult(BitlockerProtectOutcome.NotLicensed, null);
        var effective = await _resolver.ResolveAsync(agentId, ct);
        var policy = await BitlockerProtectFlow.PolicyAsync(policyId, effective, _policies, ct);
        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        var last = await _ops.GetAsync(agentId, ct);
        var windows = await BitlockerProtectFlow.IsWindowsAsync(_host, agentId, ct);
        if (BitlockerProtectFlow.Blocker(BitlockerProtectOp.ProtectKind, windows, volumes, policy, last) is { } blocker)
            return new BitlockerProtectResult(blocker, last);
        string? pin = null;
        if (policy!.OsProtector == BitlockerOsProtector.TpmPin && (pin = await BitlockerProtectFlow.PinAsync(_scopes, _host, agentId, policy, ct)) is null)
            return new BitlockerProtectResult(BitlockerProtectOutcome.PinRequired, last);

        var now = DateTime.Now;
        var op = Op(agentId, policy, user, auto, last, BitlockerProtectFlow.OsVolume(volumes)?.Readiness.ToString(), now);
        if (!await _sender.SendToAgentAsync(agentId, new ModuleMessage("bitlocker", "protect", "protect-" + Guid.NewGuid().ToString("N"),
                BitlockerPolicyJson.Serialize(BitlockerProtectFlow.Command(BitlockerProtectOp.ProtectKind, policy, pin))), ct))
            return new BitlockerProtectResult(BitlockerProtectOutcome.Offline, last);
        await _ops.UpsertAsync(op, ct);
        var host = await BitlockerProtectFlow.HostnameAsync(_host, agentId, ct);
        await BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = BitlockerAuditEvents.ProtectAndManage,
            Username = user,
            AgentId = agentId,
            AgentHostname = host,
            ResourceType = "Agent",
            ResourceId = agentId.ToString(),
            Action = "Protect",
            Description = $"Started BitLocker protection on '{host}' by the policy '{policy.Name}'{(auto ? " (automatic)" : "")}.",
            Success = true
        }, ct);
        await NotifyAsync(agentId, ct);
        return new BitlockerProtectResult(BitlockerProtectOutcome.Started, op);
    }

    /// <summary>The operation row a start writes; an automatic start keeps the failure count of the last one.</summary>
    public static BitlockerProtectOp Op(Guid agentId, BitlockerPolicy policy, string user, bool auto, BitlockerProtectOp? last,
        string? tpmReadiness, DateTime now) =>
        new(agentId, BitlockerProtectOp.ProtectKind, BitlockerProtectOp.AwaitingEscrow, null, user, now, now,
            auto ? policy.Name : null, auto ? last?.AutoFailures ?? 0 : 0, null, tpmReadiness);

    private async Task<BitlockerProtectOp> AdvanceAsync(BitlockerProtectOp op, DateTime now, CancellationToken ct)
    {
        var next = op;
        var os = BitlockerProtectFlow.OsVolume((await _volumes.GetAsync(op.AgentId, ct)).Volumes);
        if (op.State == BitlockerProtectOp.AwaitingEscrow && os is not null
            && (await _keys.GetKeysAsync(op.AgentId, ct)).Any(k =>
                string.Equals(k.MountPoint, os.MountPoint, StringComparison.OrdinalIgnoreCase) && k.LastVerifiedAt >= op.StartedAt))
            next = op with { State = BitlockerProtectOp.Protecting, UpdatedAt = now };
        if (next.State == BitlockerProtectOp.Protecting && os is { ProtectionStatus: "On" })
            next = next with { State = BitlockerProtectOp.Done, UpdatedAt = now, AutoFailures = 0, NextAutoAt = null };
        else if (next.UpdatedAt < now - BitlockerProtectFlow.StaleAfter)
            next = Failed(next, "No progress.", now);
        if (next != op)
        {
            await _ops.UpsertAsync(next, ct);
            await NotifyAsync(op.AgentId, ct);
        }
        return next;
    }

    /// <summary>A failed automatic operation waits 2, 4, 8 ... hours (at most a week) before the next try.</summary>
    public static BitlockerProtectOp Failed(BitlockerProtectOp op, string reason, DateTime now)
    {
        var failures = op.AutoPolicy is null ? op.AutoFailures : op.AutoFailures + 1;
        return op with
        {
            State = BitlockerProtectOp.Failed,
            Reason = reason,
            UpdatedAt = now,
            AutoFailures = failures,
            NextAutoAt = op.AutoPolicy is null ? null : now.AddHours(Math.Min(168, Math.Pow(2, failures)))
        };
    }

    private async Task NotifyAsync(Guid agentId, CancellationToken ct)
    {
        if (_notifier is not null)
            await _notifier.NotifyAsync(agentId, "bitlocker", ct);
    }
}
