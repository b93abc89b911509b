using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// What protect-and-manage and encrypt-and-manage share: the blocker rule, the plan, and a start from the blocker
/// check through the command (with its PIN), the operation row and the audit to the notification.
/// </summary>
public abstract class BitlockerProtectFlow
{
    /// <summary>An operation that has not moved on for this long has failed.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    protected readonly IModuleHost _host;
    protected readonly IBitlockerPolicyResolver _resolver;
    protected readonly IBitlockerVolumeStore _volumes;
    protected readonly IBitlockerProtectOpStore _ops;
    private readonly string _kind;
    private readonly IBitlockerPolicyStore _policies;
    private readonly IModuleMessageSender _sender;
    private readonly IAuditProvider _audit;
    private readonly ILogger _logger;
    private readonly IServiceScopeFactory _scopes;
    private readonly IModuleAgentNotifier? _notifier;

    /// <param name="kind"><see cref="BitlockerProtectOp.ProtectKind"/> or <see cref="BitlockerProtectOp.EncryptKind"/>.</param>
    protected BitlockerProtectFlow(string kind, IModuleHost host, IBitlockerPolicyResolver resolver, IBitlockerPolicyStore policies,
        IBitlockerVolumeStore volumes, IBitlockerProtectOpStore ops, IModuleMessageSender sender, IAuditProvider audit,
        ILogger logger, IServiceScopeFactory scopes, IModuleAgentNotifier? notifier)
    {
        _kind = kind;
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

    public static BitlockerVolumeStatusDto? OsVolume(IReadOnlyList<BitlockerVolume> volumes) =>
        volumes.FirstOrDefault(v => v.Status.VolumeType == BitlockerVolumeType.OperatingSystem)?.Status;

    /// <summary>
    /// The first reason the operation cannot start, or null. Protect needs a fully encrypted operating-system volume
    /// with protection Off; encrypt a fully decrypted one that is Ready.
    /// </summary>
    public static BitlockerProtectOutcome? Blocker(string kind, bool windows, IReadOnlyList<BitlockerVolume> volumes,
        BitlockerPolicy? policy, BitlockerProtectOp? op)
    {
        if (!windows)
            return BitlockerProtectOutcome.NotWindows;
        if (volumes.Count == 0)
            return BitlockerProtectOutcome.NoInventory;
        if (OsVolume(volumes) is not { } os)
            return BitlockerProtectOutcome.NotCapable;
        if (kind == BitlockerProtectOp.ProtectKind ? BitlockerProtection.Unprotected(os) is null : os.ConversionStatus != "FullyDecrypted")
            return BitlockerProtectOutcome.NotNeeded;
        if (kind == BitlockerProtectOp.EncryptKind && os.Readiness != BitlockerReadiness.Ready)
            return BitlockerProtectOutcome.NotCapable;
        if (policy is null)
            return BitlockerProtectOutcome.NoPolicy;
        return op?.Running == true ? BitlockerProtectOutcome.InFlight : null;
    }

    public async Task<BitlockerProtectPlan> PlanAsync(Guid agentId, CancellationToken ct)
    {
        var windows = IsWindows((await _host.GetAgentsAsync([agentId], ct)).FirstOrDefault());
        var effective = await _resolver.ResolveAsync(agentId, ct);
        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        var op = await _ops.GetAsync(agentId, ct);
        return new BitlockerProtectPlan(windows, effective.Policy?.Name ?? "",
            (await _policies.GetPoliciesAsync(ct)).Where(p => p.Enabled).ToList(),
            Blocker(_kind, windows, volumes, effective.Policy, op), op);
    }

    /// <summary>
    /// Starts the operation by the policy asked for (enabled only), else the agent's effective one: sends the command
    /// (its message type is the kind in lower case), writes the row <paramref name="newOp"/> makes from the policy, the
    /// last operation and the TPM readiness, audits it with <paramref name="description"/>'s text and notifies.
    /// </summary>
    protected async Task<BitlockerProtectResult> StartAsync(Guid agentId, long? policyId, string user, string eventType,
        Func<BitlockerPolicy, BitlockerProtectOp?, string?, BitlockerProtectOp> newOp, Func<string, BitlockerPolicy, string> description,
        CancellationToken ct)
    {
        if (_host.IsModuleBlocked("bitlocker"))
            return new BitlockerProtectResult(BitlockerProtectOutcome.NotLicensed, null);
        var effective = await _resolver.ResolveAsync(agentId, ct);
        var policy = policyId is { } id
            ? await _policies.GetPolicyAsync(id, ct) is { Enabled: true } chosen ? chosen : null
            : effective.Policy;
        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        var last = await _ops.GetAsync(agentId, ct);
        var agent = (await _host.GetAgentsAsync([agentId], ct)).FirstOrDefault();
        if (Blocker(_kind, IsWindows(agent), volumes, policy, last) is { } blocker)
            return new BitlockerProtectResult(blocker, last);
        string? pin = null;
        if (policy!.OsProtector == BitlockerOsProtector.TpmPin && (pin = await PinAsync(agentId, policy, ct)) is null)
            return new BitlockerProtectResult(BitlockerProtectOutcome.PinRequired, last);

        var op = newOp(policy, last, OsVolume(volumes)?.Readiness.ToString());
        var type = _kind.ToLowerInvariant();
        if (!await _sender.SendToAgentAsync(agentId, new ModuleMessage("bitlocker", type, type + "-" + Guid.NewGuid().ToString("N"),
                BitlockerPolicyJson.Serialize(new BitlockerProtectCommand(_kind, policy.OsProtector, policy.EncryptionMethod, policy.EncryptFullVolume, pin))), ct))
            return new BitlockerProtectResult(BitlockerProtectOutcome.Offline, last);
        await _ops.UpsertAsync(op, ct);
        var host = BitlockerMessageHandler.Sanitize(agent?.Hostname ?? agentId.ToString());
        await BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = eventType,
            Username = user,
            AgentId = agentId,
            AgentHostname = host,
            ResourceType = "Agent",
            ResourceId = agentId.ToString(),
            Action = _kind,
            Description = description(host, policy),
            Success = true
        }, ct);
        await NotifyAsync(agentId, ct);
        return new BitlockerProtectResult(BitlockerProtectOutcome.Started, op);
    }

    protected async Task NotifyAsync(Guid agentId, CancellationToken ct)
    {
        if (_notifier is not null)
            await _notifier.NotifyAsync(agentId, "bitlocker", ct);
    }

    private static bool IsWindows(ModuleAgentInfo? agent) =>
        agent is not null && ModuleOsSupport.Supports(BitlockerModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem));

    /// <summary>The PIN a TPM+PIN policy needs (the agent's override first); null when none is stored.</summary>
    private async Task<string?> PinAsync(Guid agentId, BitlockerPolicy policy, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var pins = scope.ServiceProvider.GetRequiredService<IBitlockerPinStore>();
        var stored = (await pins.GetAgentPinAsync(agentId, ct))?.OverridePin ?? await pins.GetPolicyPinAsync(policy.Id, ct);
        return stored is null ? null : await _host.UnprotectSecretAsync(stored, ct);
    }
}
