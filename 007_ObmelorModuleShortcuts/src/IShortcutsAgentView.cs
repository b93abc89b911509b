namespace Obmelor.Module.Shortcuts;

/// <summary>What one agent should have and what it reported, item by item.</summary>
public interface IShortcutsAgentView
{
    /// <summary>
    /// One row per item of the agent's effective policy and profile it reported (State null until
    /// it reports), then the rows it reported for items of other policies.
    /// </summary>
    Task<IReadOnlyList<ShortcutAgentRow>> GetRowsAsync(Guid agentId, CancellationToken ct);
}
