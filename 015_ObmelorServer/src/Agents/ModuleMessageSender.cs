/*
 * Looks up the agent's current hub connection in the AgentConnections map, which AgentHub fills
 * when an agent connects and clears when it disconnects. It then pushes the message to that one
 * connection under AgentHub.ReceiveMethod.
 */
using Microsoft.AspNetCore.SignalR;
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Agents;

/// <summary>
/// Sends a <see cref="ModuleMessage"/> to the agent's hub connection; false when the agent is not
/// connected or the send fails.
/// </summary>
public sealed class ModuleMessageSender : IModuleMessageSender
{
    private readonly IHubContext<AgentHub> _hub;
    private readonly AgentConnections _connections;
    private readonly ILogger<ModuleMessageSender> _logger;

    public ModuleMessageSender(IHubContext<AgentHub> hub, AgentConnections connections, ILogger<ModuleMessageSender> logger)
    {
        _hub = hub;
        _connections = connections;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> SendToAgentAsync(Guid agentId, ModuleMessage message, CancellationToken ct = default)
    {
        // A null id means no connection is recorded for the agent, so nothing is sent.
        var connectionId = _connections.ConnectionOf(agentId);
        if (connectionId is null)
            return false;
        try
        {
            await _hub.Clients.Client(connectionId).SendAsync(AgentHub.ReceiveMethod, message, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other send failure is logged with the
            // module id, message type and agent, and is reported as false.
            _logger.LogWarning(ex, "Sending {ModuleId}/{Type} to agent {AgentId} failed", message.ModuleId, message.Type, agentId);
            return false;
        }
    }
}
