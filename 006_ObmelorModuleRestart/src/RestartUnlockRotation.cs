using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Obmelor.Module.Restart;

/// <summary>
/// A FileVault recovery key handed out for an unattended restart is rotated afterwards: once
/// the agent reports a boot later than the hand-out moment, the used key is sent to the agent's
/// FileVault module with a rotate request. A key escrowed after the hand-out moment is already
/// the new one, so then only the hand-out marker is cleared. Every rotation attempt is audited
/// at the platform.
/// </summary>
public sealed class RestartUnlockRotation : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IRestartAgentStateStore _states;
    private readonly IRestartUnlockKeys _keys;
    private readonly IModuleMessageSender _sender;
    private readonly IAuditProvider _audit;
    private readonly ILogger<RestartUnlockRotation> _logger;

    public RestartUnlockRotation(
        IRestartAgentStateStore states,
        IRestartUnlockKeys keys,
        IModuleMessageSender sender,
        IAuditProvider audit,
        ILogger<RestartUnlockRotation> logger)
    {
        _states = states;
        _keys = keys;
        _sender = sender;
        _audit = audit;
        _logger = logger;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        if (!"restart".Equals(e.Message.ModuleId, StringComparison.OrdinalIgnoreCase)
            || e.Message.Type != "state")
            return;

        RestartStateReport? report;
        try { report = JsonSerializer.Deserialize<RestartStateReport>(e.Message.JsonPayload, RestartWire.Json); }
        catch (JsonException) { return; }

        // Only a report that carries the agent's last boot time is considered.
        if (report?.LastBootTime is not { } boot)
            return;

        // Only a boot observed after the key was handed out concerns the rotation.
        var state = await _states.GetAsync(e.AgentId, ct);
        // Without a hand-out marker there is nothing to rotate; a boot at or before the hand-out
        // is the restart still pending, not one that used the key.
        if (state?.UnlockSentAt is not { } sentAt || boot <= sentAt)
            return;

        var (item, escrowedAt, error) = await _keys.ReadAsync(e.AgentId, ct);

        // A key escrowed after the hand-out moment is already the rotated one: only the
        // hand-out marker is cleared.
        if (EscrowedAfter(escrowedAt, sentAt))
        {
            item = null;
            await _states.SetUnlockSentAsync(e.AgentId, null, ct);
            _logger.LogInformation(
                "Restart: the FileVault key used for an unattended restart was rotated (new key escrowed {EscrowedAt})",
                escrowedAt);
            return;
        }

        var rotated = false;
        // The rotate message goes to the "filevault" module with a fresh correlation id, and the
        // payload uses the same Error/Key shape as the unlock reply.
        if (item is not null)
            rotated = await _sender.SendToAgentAsync(e.AgentId,
                new ModuleMessage("filevault", "rotate", Guid.NewGuid().ToString(),
                    JsonSerializer.Serialize(new { Error = (string?)null, Key = item }, RestartWire.Json)), ct);
        item = null;

        // When no key could be read, the hand-out marker is cleared.
        if (error is not null)
            await _states.SetUnlockSentAsync(e.AgentId, null, ct);

        // For example: a send that is not delivered without any read error gives "NotSent".
        var outcome = rotated ? "Sent" : (error ?? "NotSent");
        // Audited at the platform; a rotation that could not be requested is a Warning.
        var metadata = new
        {
            EscrowedAt = escrowedAt,
            SentAt = sentAt,
            AnchorBoot = boot,
            Outcome = outcome,
        };
        try
        {
            await _audit.LogAsync(new AuditEvent
            {
                EventType = "restart.filevault-key-rotation-requested",
                Severity = rotated ? AuditSeverity.Information : AuditSeverity.Warning,
                Username = "system:restart-policy",
                AgentId = e.AgentId,
                ResourceType = "RestartPolicy",
                ResourceId = e.AgentId.ToString(),
                Action = "RotateFileVaultKey",
                Description = $"Rotation of the FileVault recovery key (escrowed {escrowedAt}) used for an unattended restart: {outcome}.",
                Metadata = JsonSerializer.Serialize(metadata),
                Success = rotated,
                ErrorMessage = rotated ? null : outcome,
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An audit failure does not undo or repeat the rotation request; it is only logged.
            _logger.LogError("Restart: the key-rotation audit row could not be written ({Error})", ex.GetType().Name);
        }

        _logger.LogInformation(
            "Restart: post-restart FileVault key rotation for agent {AgentId}: {Outcome}",
            e.AgentId, outcome);
    }

    /// <summary>
    /// True when the escrow stamp lies after the unlock hand-out moment. The stamp is parsed
    /// as local time; an unparseable stamp counts as not after.
    /// </summary>
    internal static bool EscrowedAfter(string? escrowedAt, DateTimeOffset sentAt)
        => DateTime.TryParseExact(escrowedAt, "yyyy/MM/dd HH:mm:ss",
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeLocal, out var stamp)
           && new DateTimeOffset(stamp) > sentAt;
}
