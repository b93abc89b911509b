using System.Collections.Concurrent;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The hash of the shortcut set last delivered to each agent, so that a fleet-wide targeting
/// change only reaches the agents whose set it changed. Kept in memory: after a restart every
/// agent is sent its set again on connect.
/// </summary>
public sealed class ShortcutsSentHashes
{
    private readonly ConcurrentDictionary<Guid, string> _sent = new();

    public bool IsUnchanged(Guid agentId, string hash) => _sent.TryGetValue(agentId, out var last) && last == hash;

    public void Remember(Guid agentId, string hash) => _sent[agentId] = hash;

    public void Forget(Guid agentId) => _sent.TryRemove(agentId, out _);
}
