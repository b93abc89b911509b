namespace Obmelor.Module.Shortcuts;

/// <summary>Sends each agent its effective shortcut set.</summary>
public interface IShortcutsPusher
{
    /// <summary>
    /// Resolves and sends the set of each named agent; returns how many were delivered. Without
    /// <paramref name="force"/> an agent whose set is unchanged since the last delivery is skipped;
    /// with it every agent is sent its set, which renews its lease.
    /// </summary>
    Task<int> PushAsync(IReadOnlyCollection<Guid> agentIds, bool force, CancellationToken ct);

    /// <summary>The same for every connected agent.</summary>
    Task<int> PushFleetAsync(bool force, CancellationToken ct);
}
