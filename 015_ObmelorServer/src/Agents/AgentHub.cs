using Microsoft.AspNetCore.SignalR;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Events;

namespace Obmelor.Server.Agents;

/// <summary>
/// The agents' SignalR hub at <c>/hubs/agent</c>. An agent connects with the query parameters
/// <c>agentId</c> (a GUID), <c>hostname</c>, <c>os</c> and optional comma-separated <c>tags</c>;
/// it sends <see cref="ModuleMessage"/>s through <see cref="SendModuleMessage"/> and receives
/// them as <see cref="ReceiveMethod"/>. The first connection of an agent id is audited as its
/// registration.
/// </summary>
public sealed class AgentHub : Hub
{
    public const string Path = "/hubs/agent";
    public const string ReceiveMethod = "ReceiveModuleMessage";

    private const string AgentIdKey = "agentId";

    private readonly AgentStore _agents;
    private readonly AgentConnections _connections;
    private readonly EventDispatcher _events;
    private readonly IAuditProvider _audit;

    public AgentHub(AgentStore agents, AgentConnections connections, EventDispatcher events, IAuditProvider audit)
    {
        _agents = agents;
        _connections = connections;
        _events = events;
        _audit = audit;
    }

    public override async Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()?.Request.Query;
        if (query is null || !Guid.TryParse(query["agentId"], out var agentId) || agentId == Guid.Empty)
        {
            Context.Abort();
            return;
        }

        var hostname = query["hostname"].ToString();
        var tags = query["tags"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (await _agents.UpsertAsync(agentId, hostname, query["os"].ToString(), tags, Context.ConnectionAborted))
            await _audit.LogAsync(AuditEvent.AgentRegistered(agentId, hostname), Context.ConnectionAborted);

        Context.Items[AgentIdKey] = agentId;
        _connections.Add(agentId, Context.ConnectionId);
        await _events.RaiseAgentEventAsync(new AgentConnectedEvent(agentId, hostname, DateTime.Now));
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue(AgentIdKey, out var id) && id is Guid agentId)
            _connections.Remove(agentId, Context.ConnectionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises <see cref="ModuleMessageReceivedEvent"/> for a frame the agent sent.
    /// </summary>
    public Task SendModuleMessage(ModuleMessage message)
    {
        if (!Context.Items.TryGetValue(AgentIdKey, out var id) || id is not Guid agentId)
            throw new HubException("Connect with an agent id first.");
        return _events.RaiseAgentEventAsync(new ModuleMessageReceivedEvent(agentId, message, DateTime.Now));
    }
}
