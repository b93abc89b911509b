using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// The settled-state breakdown (<see cref="Counts"/>, always complete) plus the agents
/// currently in flight (<see cref="Rows"/>).
/// </summary>
public sealed record RestartFleetView(
    IReadOnlyDictionary<string, int> Counts,
    int Restarted24h,
    IReadOnlyList<RestartFleetRow> Rows)
{
    /// <summary>
    /// Held agents counted per policy they resolve to, over the whole fleet rather than
    /// only the agents in <see cref="Rows"/>.
    /// </summary>
    public IReadOnlyDictionary<long, int> HoldingByPolicy { get; init; } = new Dictionary<long, int>();

    /// <summary>
    /// States absent from Counts read as zero; keys are the enum member names, so the lookup goes
    /// through ToString rather than the enum value.
    /// </summary>
    public int Count(RestartState state) => Counts.TryGetValue(state.ToString(), out var n) ? n : 0;
}
