using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Restart;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// Records the policy the agent has now applied, so the admin view can tell a synced machine
/// from one that has not confirmed the current policy yet.
/// </summary>
public sealed class RestartPolicyAckHandler :
    IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IRestartAgentStateStore _store;
    private readonly ILogger<RestartPolicyAckHandler> _logger;
    private readonly IModuleAgentNotifier? _notifier;

    public RestartPolicyAckHandler(
        IRestartAgentStateStore store,
        ILogger<RestartPolicyAckHandler> logger,
        IModuleAgentNotifier? notifier = null)
    {
        _store = store;
        _logger = logger;
        _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        // Every module message reaches this handler; only the restart module's "policy-ack" frames
        // are handled, and the module id is matched without regard to case while the type must
        // match exactly.
        if (!string.Equals(e.Message.ModuleId, "restart", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Type != "policy-ack")
            return;

        RestartPolicyAck? ack;
        try
        {
            ack = JsonSerializer.Deserialize<RestartPolicyAck>(e.Message.JsonPayload, RestartWire.Json);
        }
        catch (JsonException)
        {
            // A malformed frame is logged and ignored rather than failing the handler.
            ack = null;
        }
        // A payload of literal null deserializes to null without throwing, so both that and a
        // JsonException end here.
        if (ack is null) { _logger.LogWarning("Restart: a malformed policy-ack was ignored"); return; }

        // The hub's clock is used for the time the ack was recorded, not the agent's.
        await _store.SaveAckAsync(e.AgentId, ack, DateTimeOffset.Now, ct);

        // Tell the open admin tabs that this agent's state changed.
        if (_notifier is not null)
        {
            // The ack is already saved by now, so a failed notification is only logged;
            // cancellation still propagates.
            try { await _notifier.NotifyAsync(e.AgentId, "restart", ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Restart: the open agent tabs could not be told the policy-ack landed");
            }
        }
    }
}
