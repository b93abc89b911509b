using System.Collections.Concurrent;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The rotations in flight, by agent and the rotate's correlation id: the escrow that answers one is acked at once
/// when it stored a key for every rotated protector. In memory; a rotation older than <see cref="Lifetime"/> is
/// forgotten and its escrow takes the ordinary path.
/// </summary>
public sealed class BitlockerRotationCorrelations
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<(Guid AgentId, string CorrelationId), (int Protectors, DateTime At)> _pending = new();

    public void Register(Guid agentId, string correlationId, int protectors, DateTime at) =>
        _pending[(agentId, correlationId)] = (protectors, at);

    /// <summary>True once per rotation, for the escrow that stored at least as many keys as were rotated.</summary>
    public bool TryClaimEscrow(Guid agentId, string correlationId, DateTime now, IReadOnlyList<string> accepted)
    {
        var key = (agentId, correlationId);
        if (!_pending.TryGetValue(key, out var pending))
            return false;
        if (now - pending.At > Lifetime)
        {
            _pending.TryRemove(key, out _);
            return false;
        }
        return accepted.Count >= pending.Protectors
            && _pending.TryRemove(new KeyValuePair<(Guid, string), (int, DateTime)>(key, pending));
    }
}
