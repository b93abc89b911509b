using System.Collections.Concurrent;

namespace Obmelor.Server.Agents;

/// <summary>
/// The connected set: which agent holds which hub connection right now.
/// </summary>
public sealed class AgentConnections
{
    private readonly ConcurrentDictionary<Guid, string> _connections = new();

    public void Add(Guid agentId, string connectionId) => _connections[agentId] = connectionId;

    /// <summary>
    /// Removes the agent only while <paramref name="connectionId"/> is still its connection, so
    /// an old connection closing after a reconnect leaves the new one in place.
    /// </summary>
    public void Remove(Guid agentId, string connectionId) =>
        _connections.TryRemove(new KeyValuePair<Guid, string>(agentId, connectionId));

    public string? ConnectionOf(Guid agentId) => _connections.TryGetValue(agentId, out var id) ? id : null;

    public IReadOnlyCollection<Guid> AgentIds => _connections.Keys.ToArray();
}
