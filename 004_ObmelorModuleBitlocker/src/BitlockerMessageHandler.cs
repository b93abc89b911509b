using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Turns an agent's status report into the <see cref="IBitlockerVolumeStore"/>, and keeps
/// the server's copy of the recovery keys in line with what the drive really protects.
/// </summary>
public sealed class BitlockerMessageHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IBitlockerVolumeStore _store;
    private readonly ILogger<BitlockerMessageHandler> _logger;
    private readonly BitlockerHostnames _hostnames;
    // OPTIONAL so the handler still handles status on a host that never registered the
    // recovery-key store (the key cleanup is then skipped).
    private readonly IBitlockerRecoveryKeyStore? _keys;
    // OPTIONAL: a host that never wired it simply sends no notification
    private readonly IModuleAgentNotifier? _notifier;

    public BitlockerMessageHandler(
        IBitlockerVolumeStore store,
        ILogger<BitlockerMessageHandler> logger,
        BitlockerHostnames hostnames,
        IBitlockerRecoveryKeyStore? keys = null,
        IModuleAgentNotifier? notifier = null)
    {
        _keys = keys;
        _notifier = notifier;
        _store = store;
        _logger = logger;
        _hostnames = hostnames;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        var message = e.Message;
        // Other modules share this event; only bitlocker "status" messages are handled here, with
        // the module id matched case-insensitively and the type matched exactly.
        if (!string.Equals(message.ModuleId, "bitlocker", StringComparison.OrdinalIgnoreCase)
            || message.Type != "status")
        {
            return;
        }

        if (!BitlockerStatusReport.TryParse(message.JsonPayload, out var report))
        {
            // Hostname only at Warning; the agent id as well at Debug.
            _logger.LogWarning("Agent {Hostname}: malformed BitLocker status payload ignored", _hostnames.For(e.AgentId));
            _logger.LogDebug("Agent {AgentId} ({Hostname}): malformed BitLocker status payload", e.AgentId, _hostnames.For(e.AgentId));
            return;
        }

        // A report carrying an error is never treated as an empty volume list, so stored volumes
        // and escrowed keys stay as they were.
        if (report.Error is not null)
        {
            // An error message is stored on its own, it never wipes the volumes we had
            var error = Sanitize(report.Error);
            _logger.LogWarning("Agent {Hostname}: BitLocker status collection failed, keeping last known volumes: {Error}", _hostnames.For(e.AgentId), error);
            _logger.LogDebug("Agent {AgentId} ({Hostname}): BitLocker status collection failed", e.AgentId, _hostnames.For(e.AgentId));
            await _store.SaveErrorAsync(e.AgentId, error, e.OccurredAt, ct);
            // Notified even on failure so open views show the error rather than waiting.
            await NotifyAsync(e.AgentId, ct);
            return;
        }

        // Saved before the key cleanup, so a cleanup failure cannot lose the status report.
        await _store.SaveReportAsync(e.AgentId, report, e.OccurredAt, ct);
        // AFTER the status landed
        await DropDecryptedVolumeKeysAsync(e, report, ct);

        // AFTER the store: the refresh the notifier triggers MUST read the just-written grid.
        await NotifyAsync(e.AgentId, ct);
    }

    private async Task NotifyAsync(Guid agentId, CancellationToken ct)
    {
        if (_notifier is null)
        {
            return;
        }
        try
        {
            await _notifier.NotifyAsync(agentId, "bitlocker", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Agent {Hostname}: the open BitLocker tabs could not be told the status landed ({Error})",
                _hostnames.For(agentId), ex.GetType().Name);
        }
    }

    /// <summary>
    /// A volume the agent reports as fully decrypted with no RecoveryPassword protector can
    /// no longer need its escrowed key, so the server's copy goes. Every other volume keeps
    /// its keys.
    /// </summary>
    private async Task DropDecryptedVolumeKeysAsync(
        ModuleMessageReceivedEvent e, BitlockerStatusReport report, CancellationToken ct)
    {
        // Computed before the null check, but it is cheap; an empty list means there is nothing to
        // delete.
        var mountPoints = report.Volumes
            .Where(v => string.Equals(v.ConversionStatus, "FullyDecrypted", StringComparison.OrdinalIgnoreCase)
                        && !v.ProtectorTypes.Contains("RecoveryPassword", StringComparer.OrdinalIgnoreCase))
            .Select(v => v.MountPoint)
            .ToList();
        if (_keys is null || mountPoints.Count == 0)
        {
            return;
        }
        try
        {
            // Passes the report time along with the mount points; the count returned is the number
            // of key rows removed, and zero is not logged.
            var removed = await _keys.DeleteVolumeKeysAsync(e.AgentId, mountPoints, e.OccurredAt, ct);
            if (removed > 0)
            {
                _logger.LogInformation("Agent {Hostname}: removed {Count} BitLocker key rows of decrypted volumes without a recovery protector",
                    _hostnames.For(e.AgentId), removed);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Agent {Hostname}: BitLocker key cleanup for decrypted volumes failed ({Error})",
                _hostnames.For(e.AgentId), ex.GetType().Name);
        }
    }

    /// <summary>Hostnames and error text end up in logs and the store; cap them at 200
    /// characters and drop control characters so a hostile agent cannot inject terminal
    /// escapes or forged log lines.</summary>
    internal static string Sanitize(string input) =>
        new([.. input.Take(200).Select(c => char.IsControl(c) ? ' ' : c)]);
}
