namespace Obmelor.Module.Power;

/// <summary>The last report each agent sent. Read by the Settings-tab fingerprint (staleness) and Overview.</summary>
public interface IPowerReportedStateStore
{
    /// <summary>
    /// Null when the agent has never reported.
    /// </summary>
    Task<PowerReportedState?> GetAsync(Guid agentId, CancellationToken ct);
    /// <summary>One read for the whole fleet — Overview must not query one agent at a time.</summary>
    Task<IReadOnlyDictionary<Guid, PowerReportedState>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
    /// <summary>
    /// Replaces the agent's last report, so only the newest one is kept.
    /// </summary>
    Task SaveAsync(PowerReportedState state, CancellationToken ct);
}
