/*
 * Runs the encrypt kind of the shared protect flow. EncryptAsync hands the base StartAsync the
 * audit event, a factory for the first Encrypting operation and the audit text.
 * UpdateProgressAsync, run each pass by the progress service, moves every running encrypt
 * operation forward using the agent's last stored volumes and the pure Progress function. It saves
 * and notifies only the operations that changed.
 */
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
public sealed class BitlockerEncryptAndManage : BitlockerProtectFlow, IBitlockerEncryptAndManage
{
    public BitlockerEncryptAndManage(IModuleHost host, IBitlockerPolicyResolver resolver, IBitlockerPolicyStore policies,
        IBitlockerSettingsStore settings, IBitlockerVolumeStore volumes, IBitlockerRecoveryKeyStore keys, IBitlockerProtectOpStore ops,
        IBitlockerEnforcement enforcement, IModuleMessageSender sender, BitlockerEscrowSignals signals, IAuditProvider audit,
        ILogger<BitlockerEncryptAndManage> logger, IServiceScopeFactory scopes, IModuleAgentNotifier? notifier)
        : base(BitlockerProtectOp.EncryptKind, host, resolver, policies, volumes, ops, sender, audit, logger, scopes, notifier)
    {
    }

    /// <summary>
    /// Of the three callback arguments, only the TPM readiness is kept on the operation.
    /// </summary>
    public Task<BitlockerProtectResult> EncryptAsync(Guid agentId, BitlockerProtectRequest request, string user, CancellationToken ct) =>
        StartAsync(agentId, request.PolicyId, user, BitlockerAuditEvents.EncryptAndManage,
            (_, _, tpmReadiness) => Op(agentId, user, tpmReadiness, DateTime.Now),
            (host, policy) => $"Started BitLocker encryption on '{host}' by the policy '{policy.Name}' ({policy.EncryptionMethod}, {policy.OsProtector}).",
            ct);

    /// <summary>
    /// Creation and update times start equal, so the no-progress clock begins when the encryption
    /// is started.
    /// </summary>
    public static BitlockerProtectOp Op(Guid agentId, string user, string? tpmReadiness, DateTime now) =>
        new(agentId, BitlockerProtectOp.EncryptKind, BitlockerProtectOp.Encrypting, null, user, now, now, TpmReadiness: tpmReadiness);

    public async Task<int> UpdateProgressAsync(CancellationToken ct)
    {
        var now = DateTime.Now;
        var running = 0;
        foreach (var op in await _ops.GetRunningAsync(BitlockerProtectOp.EncryptKind, ct))
        {
            // OsVolume picks the system volume from the stored report; a null result falls through
            // to the stale check in Progress.
            var next = Progress(op, OsVolume((await _volumes.GetAsync(op.AgentId, ct)).Volumes), now);
            // Record equality means only a changed operation is written and notified, so a pass
            // with nothing new writes nothing.
            if (next != op)
            {
                await _ops.UpsertAsync(next, ct);
                await NotifyAsync(op.AgentId, ct);
            }
            // Counts the operations still running after this pass, including ones just updated.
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
        // FullyEncrypted wins even over a stale clock and sets the percentage to 100.
        if (os?.ConversionStatus == "FullyEncrypted")
            return op with { State = BitlockerProtectOp.Done, EncryptPercent = 100, UpdatedAt = now };
        // Only a changed percentage during EncryptionInProgress counts as progress and resets
        // UpdatedAt, while EncryptingSince keeps its first value. For example, 40 and then 40
        // again leaves the clock running.
        if (os?.EncryptionPercentage is { } percent && percent != op.EncryptPercent && os.ConversionStatus == "EncryptionInProgress")
            return op with { EncryptPercent = percent, EncryptingSince = op.EncryptingSince ?? now, UpdatedAt = now };
        // The comparison is strict, so an operation exactly StaleAfter old waits one more pass
        // before it fails.
        return op.UpdatedAt < now - StaleAfter
            ? op with { State = BitlockerProtectOp.Failed, Reason = "No progress.", UpdatedAt = now }
            : op;
    }
}
