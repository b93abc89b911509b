using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Sends a connecting agent its shortcut set and then asks it for its status; a targeting change
/// sends the set to the one agent it names, or to every connected agent whose set it changed.
/// </summary>
public sealed class ShortcutsConnectTrigger(IShortcutsPusher pusher, IModuleMessageSender sender, IModuleHost host,
    ILogger<ShortcutsConnectTrigger> logger)
    : IAgentEventHandler<AgentConnectedEvent>, IEventHandler<ShortcutsTargetingChangedEvent>
{
    public async Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        // A licence refusal sends nothing at all: no set and no status request.
        if (host.IsModuleBlocked("shortcuts"))
        {
            return;
        }
        try
        {
            // Forced, because a reconnecting agent may have missed a push while it was away.
            await pusher.PushAsync([e.AgentId], force: true, ct);
            await sender.SendToAgentAsync(e.AgentId, new ModuleMessage("shortcuts", "status", Guid.NewGuid().ToString(), "{}"), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Shortcuts: could not send a connecting agent its set or ask for its status");
        }
    }

    public async Task HandleAsync(ShortcutsTargetingChangedEvent e, CancellationToken ct)
    {
        int pushed = e.AgentId is { } id ? await pusher.PushAsync([id], force: false, ct) : await pusher.PushFleetAsync(force: false, ct);
        logger.LogInformation("Shortcuts: targeting changed - sent the effective set to {Count} connected agents", pushed);
    }
}
