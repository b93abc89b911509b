/*
 * Finds the recovery keys due for rotation on the connected agents and sends each agent one rotate
 * request listing its due protector ids. A pass returns 0 at once when the module is blocked or
 * rotation is turned off in the settings. Before each send, the correlation id and the count of
 * due protectors are registered with BitlockerRotationCorrelations. Each send that returns true is
 * audited as KeyRotationRequested and counted, and the count is the pass's result.
 */
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Asks each connected agent to replace the recovery passwords escrowed <see cref="BitlockerSettings.RotationDays"/>
/// or more days ago. The new keys come back as an escrow under the rotate's correlation id, which
/// <see cref="BitlockerRotationCorrelations"/> lets the escrow handler ack at once.
/// </summary>
public sealed class BitlockerRotation : IBitlockerRotation
{
    private readonly IModuleHost _host;
    private readonly IBitlockerSettingsStore _settings;
    private readonly IBitlockerRecoveryKeyStore _keys;
    private readonly IModuleMessageSender _sender;
    private readonly BitlockerRotationCorrelations _correlations;
    private readonly BitlockerHostnames _hostnames;
    private readonly ILogger<BitlockerRotation> _logger;
    private readonly IAuditProvider? _audit;

    public BitlockerRotation(IModuleHost host, IBitlockerSettingsStore settings, IBitlockerRecoveryKeyStore keys,
        IModuleMessageSender sender, BitlockerRotationCorrelations correlations, BitlockerHostnames hostnames,
        ILogger<BitlockerRotation> logger, IAuditProvider? audit = null)
    {
        _host = host;
        _settings = settings;
        _keys = keys;
        _sender = sender;
        _correlations = correlations;
        _hostnames = hostnames;
        _logger = logger;
        _audit = audit;
    }

    /// <summary>A key is due once it was escrowed <paramref name="days"/> days ago or earlier.</summary>
    public static bool IsDue(DateTime escrowedAt, int days, DateTime now) => escrowedAt <= now.AddDays(-days);

    public async Task<int> RotateDueAsync(CancellationToken ct)
    {
        // A blocked module stops the pass before the settings are read.
        if (_host.IsModuleBlocked("bitlocker"))
            return 0;
        var settings = await _settings.GetAsync(ct);
        if (!settings.RotationEnabled)
            return 0;
        // Duplicate agent ids are dropped before the key lookup.
        var connected = _host.GetConnectedAgentIds().Distinct().ToList();
        var keys = await _keys.GetKeysAsync(connected, ct);
        // One now is taken for the whole pass, so every agent's keys are judged against the same
        // instant.
        var now = DateTime.Now;
        var asked = 0;
        foreach (var (agentId, agentKeys) in keys)
        {
            // With RotationDays 90, a key escrowed exactly 90 days before now is due, because
            // escrowedAt equals now minus 90 days; one escrowed 89 days before is not.
            var due = agentKeys.Where(k => IsDue(k.EscrowedAt, settings.RotationDays, now)).Select(k => k.ProtectorId).ToList();
            if (due.Count == 0)
                continue;
            // A new id per agent: the prefix plus a GUID in N format (32 hex digits), so each
            // request's escrow answer can be matched.
            var correlationId = "rotate-" + Guid.NewGuid().ToString("N");
            // Registered before the send, so an answer that arrives quickly already finds its
            // entry.
            _correlations.Register(agentId, correlationId, due.Count, now);
            // A send that returns false is neither audited nor counted.
            if (!await _sender.SendToAgentAsync(agentId, new ModuleMessage("bitlocker", "rotate", correlationId,
                    BitlockerPolicyJson.Serialize(new BitlockerRotateRequest(due))), ct))
                continue;
            asked++;
            var host = _hostnames.For(agentId);
            await BitlockerAudit.WriteAsync(_audit, _logger, new AuditEvent
            {
                EventType = BitlockerAuditEvents.KeyRotationRequested,
                Username = "system",
                AgentId = agentId,
                AgentHostname = host,
                CorrelationId = correlationId,
                ResourceType = "BitlockerRecoveryKey",
                ResourceId = string.Join(",", due),
                Action = "Rotate",
                Description = $"Asked '{host}' to rotate {due.Count} BitLocker recovery keys older than {settings.RotationDays} days.",
                Success = true
            }, ct);
        }
        _logger.LogInformation("BitLocker: asked {Count} agents to rotate recovery keys", asked);
        return asked;
    }
}
