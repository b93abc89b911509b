using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Handles the agent's escrow report: every volume's recovery key (escrow for every volume,
/// active or not) plus the acknowledgement for the enforcement loop. The encrypted key is
/// stored before the ack is sent - the agent re-sends on failure.
/// </summary>
public sealed class BitlockerEscrowHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IModuleHost _host;
    private readonly IBitlockerRecoveryKeyStore _store;
    private readonly IModuleMessageSender _sender;
    private readonly BitlockerHostnames _hostnames;
    private readonly ILogger<BitlockerEscrowHandler> _logger;
    private readonly IAuditProvider? _audit;
    private readonly IBitlockerEnforcement _enforcement;
    private readonly BitlockerRotationCorrelations? _rotations;
    private readonly BitlockerEscrowSignals? _signals;

    public BitlockerEscrowHandler(IModuleHost host, IBitlockerRecoveryKeyStore store,
        IModuleMessageSender sender, BitlockerHostnames hostnames,
        ILogger<BitlockerEscrowHandler> logger, IBitlockerEnforcement enforcement,
        IAuditProvider? audit = null, BitlockerRotationCorrelations? rotations = null,
        BitlockerEscrowSignals? signals = null)
    {
        _host = host;
        _store = store;
        _sender = sender;
        _hostnames = hostnames;
        _logger = logger;
        _audit = audit;
        _enforcement = enforcement;
        _rotations = rotations;
        _signals = signals;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        var msg = e.Message;
        // Module id matches case-insensitively, but the message type must be exactly "escrow".
        if (!string.Equals(msg.ModuleId, "bitlocker", StringComparison.OrdinalIgnoreCase) ||
            msg.Type != "escrow")
            return;

        // Resolved before parsing so even a malformed payload is logged against a hostname.
        var host = await BitlockerAudit.HostnameAsync(_host, _hostnames, _logger, e.AgentId, ct);
        // Stays empty for a malformed or empty report; the rotation claim and the ack still run
        // with no ids.
        IReadOnlyList<string> accepted = Array.Empty<string>();
        if (!BitlockerEscrowReport.TryParse(msg.JsonPayload, out var report))
        {
            // The warning omits the agent id; it is only at debug level.
            _logger.LogWarning(
                "Agent {Hostname}: malformed BitLocker escrow payload ignored", host);
            _logger.LogDebug(
                "Agent {AgentId} ({Hostname}): malformed BitLocker escrow payload", e.AgentId, host);
        }
        else if (report.Volumes.Count > 0)
        {
            // Returns the protector ids actually saved; an empty list means nothing was stored,
            // which also blocks the reconcile below and makes the ack carry no ids.
            accepted = await StoreAsync(e, report, host, ct);
            _signals?.Stored(e.AgentId, accepted);
        }

        // A rotation correlation is a promise that every volume's key was stored; the claim is
        // atomic so a retried escrow cannot double-ack. A blocked module claims no rotation.
        if (!_host.IsModuleBlocked("bitlocker") &&
            _rotations is not null &&
            _rotations.TryClaimEscrow(e.AgentId, msg.CorrelationId, DateTime.Now, accepted))
        {
            _logger.LogInformation(
                "Agent {Hostname}: BitLocker rotation escrow acknowledged ({Count} keys)",
                host, accepted.Count);
            // Rotation ack is sent directly and returns early, so a claimed rotation never
            // reconciles or goes through the enforcement loop.
            await AckAsync(accepted);
            return;
        }

        // Reconcile a complete pass only. An incomplete pass (a volume whose key could not be
        // read) must not delete anything.
        if (report is not null && report.Complete && report.Volumes.Count > 0 &&
            accepted.Count == report.Volumes.Count)
            await ReconcileAsync(e, report, host, ct);

        // The acknowledgement goes through the enforcement loop: the agent re-sends until acked.
        await _enforcement.AcknowledgeEscrowAsync(e.AgentId, accepted, AckAsync, ct);

        // Local function so the enforcement loop and the rotation path send the same ack shape
        // with this message's correlation id.
        async Task AckAsync(IReadOnlyList<string> ids) =>
            await _sender.SendToAgentAsync(e.AgentId, new ModuleMessage(
                "bitlocker", "escrow-ack", msg.CorrelationId,
                BitlockerEscrowAck.Serialize(new BitlockerEscrowAck(ids))), ct);
    }

    // Reconciles the stored keys with the agent's complete pass: a protector gone from its
    // volume is removed. Runs after the escrow upserts.
    private async Task ReconcileAsync(ModuleMessageReceivedEvent e, BitlockerEscrowReport report,
        string host, CancellationToken ct)
    {
        try
        {
            // Only mount point and protector id identify the rows to keep, so the secret field is
            // left empty; these objects are never stored as keys.
            var keepers = report.Volumes
                .Select(v => new BitlockerEncryptedKey(v.MountPoint, v.ProtectorId, ""))
                .ToList();
            // Uses the event time, not the clock, so the store can order a late report against
            // newer writes.
            var removed = await _store.ReconcileVolumesAsync(e.AgentId, keepers, e.OccurredAt, ct);
            if (removed > 0)
                _logger.LogInformation(
                    "Agent {Hostname}: removed {Count} BitLocker key rows for protectors no longer on their volumes",
                    host, removed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed reconcile only logs; the ack is still sent because the keys were already
            // saved.
            _logger.LogWarning(
                "Agent {Hostname}: BitLocker key reconcile failed ({Error})", host, ex.GetType().Name);
        }
    }

    private async Task<IReadOnlyList<string>> StoreAsync(ModuleMessageReceivedEvent e,
        BitlockerEscrowReport report, string host, CancellationToken ct)
    {
        List<BitlockerEncryptedKey> encrypted;
        try
        {
            // Every key is encrypted before any row is written, so one failure leaves the store
            // untouched for the whole report.
            encrypted = new List<BitlockerEncryptedKey>(report.Volumes.Count);
            foreach (var v in report.Volumes)
                encrypted.Add(new BitlockerEncryptedKey(
                    v.MountPoint, v.ProtectorId, await _host.ProtectSecretAsync(v.RecoveryPassword, ct)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fail-closed: without encryption no key rows are written and no ack is sent - the
            // agent re-sends the report.
            _logger.LogWarning(
                "Agent {Hostname}: BitLocker escrow of {Count} keys NOT stored - encryption unavailable ({Error})",
                host, report.Volumes.Count, ex.GetType().Name);
            return Array.Empty<string>();
        }

        HashSet<string> known;
        IReadOnlyList<string> stored;
        try
        {
            // Which protectors were already stored - first observation is audited as an escrow,
            // re-sends are not.
            known = (await _store.GetKeysAsync(e.AgentId, ct))
                .Select(k => k.ProtectorId).ToHashSet(StringComparer.Ordinal);
            // The stored list can be shorter than the report; later steps compare its count with
            // the report to decide whether the pass may reconcile.
            stored = await _store.SaveEscrowAsync(e.AgentId, encrypted, e.OccurredAt, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                "Agent {Hostname}: BitLocker escrow of {Count} keys NOT stored - the store failed ({Error})",
                host, encrypted.Count, ex.GetType().Name);
            // Same outcome as an encryption failure: nothing is acked, so the agent re-sends the
            // whole report.
            return Array.Empty<string>();
        }

        // Audits only protectors both saved now and absent before, so a re-sent report writes no
        // second escrow event.
        foreach (var k in encrypted.Where(k => stored.Contains(k.ProtectorId) && !known.Contains(k.ProtectorId)))
            await BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
            {
                EventType = "bitlocker.key-escrowed",
                Username = "system",
                AgentId = e.AgentId,
                AgentHostname = host,
                ResourceType = "BitlockerRecoveryKey",
                ResourceId = k.ProtectorId,
                Action = "Escrow",
                Description = $"Escrowed the BitLocker recovery key of {BitlockerAudit.OneLine(k.MountPoint, 64)} ({k.ProtectorId}) from '{host}'.",
                Metadata = BitlockerAudit.Metadata(k.MountPoint, k.ProtectorId, ""),
                Success = true
            }, ct);
        _logger.LogInformation(
            "Agent {Hostname}: escrowed {Count} BitLocker recovery keys", host, stored.Count);
        return stored;
    }
}
