/*
 * Decides and sends each agent's BitLocker apply. EvaluateAsync checks the licence and the
 * enforcement switch, then, under the per-agent lock, resolves the effective policy and compares
 * it with the stored volumes. It either records a sync status or sends an apply and marks the row
 * Applying with the desired hash and a new correlation id. Escrow acknowledgements take the same
 * lock, so they cannot interleave with an apply. ReevaluateFleetAsync runs the retrying path over
 * the connected agents.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The enforcement loop: licence, then the enforcement switch, then under the agent's lock the effective policy
/// against the operating-system volume the agent last reported. The sync state row records each answer.
/// </summary>
public sealed class BitlockerEnforcement : IBitlockerEnforcement
{
    /// <summary>An apply of the same desired state younger than this and still unanswered is not sent again.</summary>
    public static readonly TimeSpan InFlightWindow = TimeSpan.FromMinutes(10);

    private readonly IModuleHost _host;
    private readonly IBitlockerSettingsStore _settings;
    private readonly IBitlockerPolicyResolver _resolver;
    private readonly IBitlockerVolumeStore _volumes;
    private readonly IBitlockerSyncStateStore _sync;
    private readonly IBitlockerPinStore _pins;
    private readonly IModuleMessageSender _sender;
    private readonly BitlockerAgentLocks _locks;
    private readonly BitlockerHostnames _hostnames;
    private readonly ILogger<BitlockerEnforcement> _logger;
    private readonly IAuditProvider? _audit;

    public BitlockerEnforcement(IModuleHost host, IBitlockerSettingsStore settings, IBitlockerPolicyResolver resolver,
        IBitlockerVolumeStore volumes, IBitlockerSyncStateStore sync, IBitlockerPinStore pins, IModuleMessageSender sender,
        BitlockerAgentLocks locks, BitlockerHostnames hostnames, ILogger<BitlockerEnforcement> logger, IAuditProvider? audit = null)
    {
        _host = host;
        _settings = settings;
        _resolver = resolver;
        _volumes = volumes;
        _sync = sync;
        _pins = pins;
        _sender = sender;
        _locks = locks;
        _hostnames = hostnames;
        _logger = logger;
        _audit = audit;
    }

    /// <summary>
    /// With retry, a Failed row for the same desired hash is sent again; EvaluateAndApplyAsync
    /// leaves such an agent alone.
    /// </summary>
    public Task<BitlockerApplyOutcome> ReevaluateAsync(Guid agentId, CancellationToken ct) => EvaluateAsync(agentId, retry: true, ct);

    public Task<BitlockerApplyOutcome> EvaluateAndApplyAsync(Guid agentId, CancellationToken ct) => EvaluateAsync(agentId, retry: false, ct);

    public async Task<int> ReevaluateFleetAsync(CancellationToken ct)
    {
        // Checked once up front so a blocked or disabled module skips the whole fleet; each
        // agent's evaluation checks again.
        if (_host.IsModuleBlocked("bitlocker") || !(await _settings.GetAsync(ct)).EnforcementEnabled)
            return 0;
        var sent = 0;
        // Distinct evaluates an agent listed twice only once; ToList copies the ids before the
        // loop starts awaiting.
        foreach (var id in _host.GetConnectedAgentIds().Distinct().ToList())
        {
            try
            {
                // Only Sent is counted; one agent's failure is logged by hostname and the rest
                // continue.
                if (await ReevaluateAsync(id, ct) == BitlockerApplyOutcome.Sent)
                    sent++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning("BitLocker: evaluation of agent {Hostname} failed ({Error})", _hostnames.For(id), ex.GetType().Name);
            }
        }
        _logger.LogInformation("BitLocker: re-evaluated the connected agents, {Count} applies sent", sent);
        return sent;
    }

    public async Task AcknowledgeEscrowAsync(Guid agentId, IReadOnlyList<string> acceptedProtectorIds,
        Func<IReadOnlyList<string>, Task> sendAck, CancellationToken ct)
    {
        // The ack is sent while holding the agent lock, so it is ordered against any evaluation of
        // that agent.
        using var _ = await _locks.AcquireAsync(agentId, ct);
        await sendAck(acceptedProtectorIds);
    }

    private async Task<BitlockerApplyOutcome> EvaluateAsync(Guid agentId, bool retry, CancellationToken ct)
    {
        if (_host.IsModuleBlocked("bitlocker"))
            return BitlockerApplyOutcome.NotLicensed;
        if (!(await _settings.GetAsync(ct)).EnforcementEnabled)
            return BitlockerApplyOutcome.EnforcementDisabled;

        // Everything from resolution to the row update runs under the lock, so two evaluations of
        // one agent cannot both read the same row and send twice.
        using var _ = await _locks.AcquireAsync(agentId, ct);
        var effective = await _resolver.ResolveAsync(agentId, ct);
        var state = await _sync.GetAsync(agentId, ct);
        // Encrypt without a policy is treated like None.
        if (effective.Mode == BitlockerEffectiveMode.None || (effective.Mode == BitlockerEffectiveMode.Encrypt && effective.Policy is null))
        {
            // An Off override shows as Suspended, anything else as Unmanaged; RecordAsync keeps
            // the previous hash and times.
            await RecordAsync(agentId, state, effective.OverrideMode == BitlockerOverrideMode.Off
                ? BitlockerSyncStatus.Suspended : BitlockerSyncStatus.Unmanaged, null, ct);
            return BitlockerApplyOutcome.NoAction;
        }

        var volumes = (await _volumes.GetAsync(agentId, ct)).Volumes;
        // With no inventory yet, nothing is recorded and nothing is sent.
        if (volumes.Count == 0)
            return BitlockerApplyOutcome.NoInventory;
        var request = Desired(effective);
        var hash = BitlockerWire.Hash(request);
        // In sync clears the detail and stores the current hash but keeps the last apply and
        // result times.
        if (InSync(request, volumes))
        {
            await _sync.UpsertAsync(new BitlockerSyncState(agentId, BitlockerSyncStatus.InSync, null, hash,
                state?.LastAppliedAt, state?.LastResultAt, state?.CorrelationId), ct);
            return BitlockerApplyOutcome.AlreadyInSync;
        }
        var os = volumes.FirstOrDefault(v => v.Status.VolumeType == BitlockerVolumeType.OperatingSystem);
        // Only Encrypt needs a Ready system volume; Decrypt is sent whatever the readiness.
        if (request.Mode == BitlockerEffectiveMode.Encrypt && os?.Status.Readiness != BitlockerReadiness.Ready)
        {
            await RecordAsync(agentId, state, BitlockerSyncStatus.NotCapable, os is null ? "No operating-system volume reported." : $"Readiness {os.Status.Readiness}.", ct);
            return BitlockerApplyOutcome.NotCapable;
        }

        var now = DateTime.Now;
        // Same desired state as last recorded: for example, an apply sent 4 minutes ago and still
        // Applying is in flight, while one sent 11 minutes ago is sent again.
        if (state?.DesiredHash == hash)
        {
            if (state.Status == BitlockerSyncStatus.Applying && state.LastAppliedAt > now - InFlightWindow)
                return BitlockerApplyOutcome.ApplyInFlight;
            // Failed with the same hash is retried only on the retry path.
            if (!retry && state.Status == BitlockerSyncStatus.Failed)
                return BitlockerApplyOutcome.NoAction;
        }

        string? encryptedPin = null;
        if (request.OsProtector == BitlockerOsProtector.TpmPin)
        {
            // An agent override PIN takes precedence over the policy PIN. Policy is non-null here
            // because Encrypt without one returned earlier.
            encryptedPin = (await _pins.GetAgentPinAsync(agentId, ct))?.OverridePin ?? await _pins.GetPolicyPinAsync(effective.Policy!.Id, ct);
            var pin = encryptedPin is null ? null : await _host.UnprotectSecretAsync(encryptedPin, ct);
            // No stored PIN, or one that unprotects to null, records Drift and sends nothing.
            if (pin is null)
            {
                await RecordAsync(agentId, state, BitlockerSyncStatus.Drift, "A TPM+PIN policy and no PIN stored.", ct);
                return BitlockerApplyOutcome.PinRequired;
            }
            // The hash was computed before the PIN was added, so the PIN never changes the desired
            // hash stored on the row.
            request = request with { Pin = pin };
        }

        var correlationId = "apply-" + Guid.NewGuid().ToString("N");
        // A failed send leaves the sync row untouched and returns Offline.
        if (!await _sender.SendToAgentAsync(agentId, new ModuleMessage("bitlocker", "apply", correlationId, BitlockerPolicyJson.Serialize(request)), ct))
            return BitlockerApplyOutcome.Offline;
        // The row is written only after a successful send; its LastAppliedAt of now starts the
        // in-flight window.
        await _sync.UpsertAsync(new BitlockerSyncState(agentId, BitlockerSyncStatus.Applying, null, hash, now, state?.LastResultAt, correlationId), ct);

        var host = _hostnames.For(agentId);
        _logger.LogInformation("Agent {Hostname}: BitLocker {Mode} sent", host, request.Mode);
        if (request.Mode == BitlockerEffectiveMode.Decrypt)
            await AuditAsync(BitlockerAuditEvents.DecryptSent, agentId, host, $"Sent BitLocker decryption to '{host}'.", ct);
        // The encrypted value that was sent is marked delivered, then audited without the PIN in
        // the text.
        if (encryptedPin is not null)
        {
            await _pins.MarkDeliveredAsync(agentId, encryptedPin, now, ct);
            await AuditAsync(BitlockerAuditEvents.PinPushed, agentId, host, $"Sent the BitLocker start-up PIN to '{host}'.", ct);
        }
        return BitlockerApplyOutcome.Sent;
    }

    /// <summary>The apply for an effective policy; Decrypt carries nothing of the policy.</summary>
    public static BitlockerApplyRequest Desired(BitlockerEffectivePolicy effective) =>
        effective.Mode == BitlockerEffectiveMode.Decrypt || effective.Policy is not { } p
            ? new BitlockerApplyRequest(effective.Mode)
            : new BitlockerApplyRequest(BitlockerEffectiveMode.Encrypt, p.EncryptionMethod, p.EncryptFullVolume, p.OsProtector,
                p.RequireEscrowBeforeEnable);

    /// <summary>
    /// Encrypt: the operating-system volume is encrypted or encrypting with the policy's method, protection On and
    /// the policy's protector. Decrypt: every volume is decrypted or decrypting.
    /// </summary>
    public static bool InSync(BitlockerApplyRequest request, IReadOnlyList<BitlockerVolume> volumes)
    {
        // Decrypt looks at every reported volume, whatever its type, so one encrypted data volume
        // keeps the agent out of sync.
        if (request.Mode == BitlockerEffectiveMode.Decrypt)
            return volumes.All(v => v.Status.ConversionStatus is "FullyDecrypted" or "DecryptionInProgress");
        var os = volumes.FirstOrDefault(v => v.Status.VolumeType == BitlockerVolumeType.OperatingSystem)?.Status;
        // EncryptionInProgress counts as in sync, so an encryption already under way is not sent
        // again.
        return os is not null
            && os.ConversionStatus is "FullyEncrypted" or "EncryptionInProgress"
            && os.ProtectionStatus == "On"
            && string.Equals(os.EncryptionMethod, request.EncryptionMethod?.ToString(), StringComparison.OrdinalIgnoreCase)
            && os.ProtectorTypes.Contains(request.OsProtector?.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Changes only the status and detail, keeping the previous hash, times and correlation id;
    /// with no previous row these are null.
    /// </summary>
    private Task RecordAsync(Guid agentId, BitlockerSyncState? previous, BitlockerSyncStatus status, string? detail, CancellationToken ct) =>
        _sync.UpsertAsync(new BitlockerSyncState(agentId, status, detail, previous?.DesiredHash, previous?.LastAppliedAt,
            previous?.LastResultAt, previous?.CorrelationId), ct);

    private Task AuditAsync(string type, Guid agentId, string host, string description, CancellationToken ct) =>
        BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
        {
            EventType = type,
            Username = "system",
            AgentId = agentId,
            AgentHostname = host,
            ResourceType = "Agent",
            ResourceId = agentId.ToString(),
            Action = "Apply",
            Description = description,
            Success = true
        }, ct);
}
