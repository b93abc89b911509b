using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// The policy refresh on each machine connect: an agent moved to a different policy picks it up as soon as it connects. Alongside
/// the policy, the connecting machine is asked for its state. A targeting change pushes the effective policy to the affected
/// connected agents (one agent, or the whole connected fleet).
/// </summary>
public sealed class RestartConnectTrigger(IModuleMessageSender sender, Microsoft.Extensions.Logging.ILogger<RestartConnectTrigger> logger, IRestartPolicyPusher? pusher = null)
    : IAgentEventHandler<AgentConnectedEvent>, IEventHandler<AgentConnectedEvent>, IEventHandler<RestartTargetingChangedEvent>
{

    /// <summary>
    /// This runs on every connect. A failure is logged and swallowed so that one agent's send
    /// problem never fails the connect pipeline. Cancellation still propagates.
    /// </summary>
    public async Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        try
        {
            // The machine gets its effective policy first, then is asked for its state.
            if (pusher is not null)
                await pusher.PushAsync(new[] { e.AgentId }, ct);
            // The state request goes out even without a pusher, so a host without the pusher still
            // hears each machine's state.
            await sender.SendToAgentAsync(e.AgentId, new ModuleMessage("restart", "status", Guid.NewGuid().ToString(), "{}"), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The hostname goes through the state store's cleaning before it reaches the log.
            logger.LogWarning(ex, "Agent {Hostname}: could not send its restart policy or ask for its state", RestartAgentStateStore.Clean(e.Hostname));
        }
    }

    public async Task HandleAsync(RestartTargetingChangedEvent e, CancellationToken ct)
    {
        if (pusher is null) return;
        // An event naming one agent pushes only to that agent. An event with no agent recomputes
        // and pushes to the whole connected fleet.
        int pushed = e.AgentId is { } id ? await pusher.PushAsync([id], ct) : await pusher.PushFleetAsync(ct);
        logger.LogInformation("Restart: targeting changed - sent the effective policy to {Count} connected agents", pushed);
    }
}
