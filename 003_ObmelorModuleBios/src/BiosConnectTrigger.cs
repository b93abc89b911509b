using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>Asks each agent for its BIOS settings as it connects, so the stored state is fresh.</summary>
public sealed class BiosConnectTrigger(IBiosSender sender, ILogger<BiosConnectTrigger> logger)
    : IAgentEventHandler<AgentConnectedEvent>
{
    /// <summary>
    /// A failure is logged and swallowed so one agent's send problem never fails the connect
    /// pipeline. Cancellation still propagates.
    /// </summary>
    public async Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        try
        {
            await sender.RequestCollectAsync(e.AgentId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Agent {AgentId}: could not ask for its BIOS settings", e.AgentId);
        }
    }
}
