using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Sends <c>bitlocker/encrypt</c> and follows the operation (Encrypting, with the reported percentage) until the
/// operating-system volume is fully encrypted (Done); one that shows no progress for
/// <see cref="BitlockerProtectFlow.StaleAfter"/> has Failed.
/// </summary>
public sealed class BitlockerEncryptAndManage : IBitlockerEncryptAndManage
{
    private readonly IModuleHost _host;
    private readonly IBitlockerPolicyResolver _resolver;
    private readonly IBitlockerPolicyStore _policies;
    private readonly IBitlockerVolumeStore _volumes;
    private readonly IBitlockerProtectOpStore _ops;
    private readonly IModuleMessageSender _sender;
    private readonly IAuditProvider _audit;
    private readonly ILogger<BitlockerEncryptAndManage> _logger;
    private readonly IServiceScopeFactory _scopes;
    private readonly IModuleAgentNotifier? _notifier;

    public BitlockerEncryptAndManage(IModuleHost host, IBitlockerPolicyResolver resolver, IBitlockerPolicyStore policies,
        IBitlockerSettingsStore settings, IBitlockerVolumeStore volumes, IBitlockerRecoveryKeyStore keys, IBitlockerProtectOpStore ops,
        IBitlockerEnforcement enforcement, IModuleMessageSender sender, BitlockerEscrowSignals signals, IAuditProvider audit,
        ILogger<BitlockerEncryptAndManage> logger, IServiceScopeFactory scopes, IModuleAgentNotifier? notifier)
    {
        _host = host;
        _resolver = resolver;
        _policies = policies;
        _volumes = volumes;
        _ops = ops;
        _sender = sender;
        _audit = audit;
        _logger = logger;
        _scopes = scopes;
        _notifier = notifier;
    }

    public async Task<BitlockerProtectPlan> PlanAsync(Guid agentId, CancellationToken ct)
    {
        var windows = await BitlockerProtectFlow.IsWindowsAsync(_host, agentId, ct);
        var effective = await _resolver.ResolveAsync(agentId, ct);
        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        var op = await _ops.GetAsync(agentId, ct);
        return new BitlockerProtectPlan(windows, effective.Policy?.Name ?? "",
            (await _policies.GetPoliciesAsync(ct)).Where(p => p.Enabled).ToList(),
            BitlockerProtectFlow.Blocker(BitlockerProtectOp.EncryptKind, windows, volumes, effective.Policy, op), op);
    }

    public async Task<BitlockerProtectResult> EncryptAsync(Guid agentId, BitlockerProtectRequest request, string user, CancellationToken ct)
    {
        if (_host.IsModuleBlocked("bitlocker"))
            return new BitlockerProtectResult(BitlockerProtectOutcome.NotLicensed, null);
        var policy = await BitlockerProtectFlow.PolicyAsync(request.PolicyId, await _resolver.ResolveAsync(agentId, ct), _policies, ct);
        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        var last = await _ops.GetAsync(agentId, ct);
        var windows = await BitlockerProtectFlow.IsWindowsAsync(_host, agentId, ct);
        if (BitlockerProtectFlow.Blocker(BitlockerProtectOp.EncryptKind, windows, volumes, policy, last) is { } blocker)
            return new BitlockerProtectResult(blocker, last);
        string? pin = null;
        if (policy!.OsProtector == BitlockerOsProtector.TpmPin && (pin = await BitlockerProtectFlow.PinAsync(_scopes, _host, agentId, policy, ct)) is null)
            return new BitlockerProtectResult(BitlockerProtectOutcome.PinRequired, last);

        var op = Op(agentId, user, BitlockerProtectFlow.OsVolume(volumes)?.Readiness.ToString(), DateTime.Now);
        if (!await _sender.SendToAgentAsync(agentId, new ModuleMessage("bitlocker", "encrypt", "encrypt-" + Guid.NewGuid().ToString("N"),
                BitlockerPolicyJson.Serialize(BitlockerProtectFlow.Command(BitlockerProtectOp.EncryptKind, policy, pin))), ct))
            return new BitlockerProtectResult(BitlockerProtectOutcome.Offline, last);
        await _ops.UpsertAsync(op, ct);
        var host = await BitlockerProtectFlow.HostnameAsync(_host, agentId, ct);
        await BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = BitlockerAuditEvents.EncryptAndManage,
            Username = user,
            AgentId = agentId,
            AgentHostname = host,
            ResourceType = "Agent",
            ResourceId = agentId.ToString(),
            Action = "Encrypt",
            Description = $"Started BitLocker encryption on '{host}' by the policy '{policy.Name}' ({policy.EncryptionMethod}, {policy.OsProtector}).",
            Success = true
        }, ct);
        await NotifyAsync(agentId, ct);
        return new BitlockerProtectResult(BitlockerProtectOutcome.Started, op);
    }

    public static BitlockerProtectOp Op(Guid agentId, string user, string? tpmReadiness, DateTime now) =>
        new(agentId, BitlockerProtectOp.EncryptKind, BitlockerProtectOp.Encrypting, null, user, now, now, TpmReadiness: tpmReadiness);

    public async Task<int> UpdateProgressAsync(CancellationToken ct)
    {
        var now = DateTime.Now;
        var running = 0;
        foreach (var op in await _ops.GetRunningAsync(BitlockerProtectOp.EncryptKind, ct))
        {
            var next = Progress(op, BitlockerProtectFlow.OsVolume((await _volumes.GetAsync(op.AgentId, ct)).Volumes), now);
            if (next != op)
            {
                await _ops.UpsertAsync(next, ct);
                await NotifyAsync(op.AgentId, ct);
            }
            if (next.Running)
                running++;
        }
        return running;
    }

    /// <summary>
    /// The operation after a status: Done once fully encrypted; the percentage (and when encryption started) while it
    /// moves; Failed when nothing moved for <see cref="BitlockerProtectFlow.StaleAfter"/>.
    /// </summary>
    public static BitlockerProtectOp Progress(BitlockerProtectOp op, BitlockerVolumeStatusDto? os, DateTime now)
    {
        if (os?.ConversionStatus == "FullyEncrypted")
            return op with { State = BitlockerProtectOp.Done, EncryptPercent = 100, UpdatedAt = now };
        if (os?.EncryptionPercentage is { } percent && percent != op.EncryptPercent && os.ConversionStatus == "EncryptionInProgress")
            return op with { EncryptPercent = percent, EncryptingSince = op.EncryptingSince ?? now, UpdatedAt = now };
        return op.UpdatedAt < now - BitlockerProtectFlow.StaleAfter
            ? op with { State = BitlockerProtectOp.Failed, Reason = "No progress.", UpdatedAt = now }
            : op;
    }

    private async Task NotifyAsync(Guid agentId, CancellationToken ct)
    {
        if (_notifier is not null)
            await _notifier.NotifyAsync(agentId, "bitlocker", ct);
    }
}
