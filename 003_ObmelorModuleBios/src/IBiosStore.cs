using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>Server-side store of BIOS baselines.</summary>
public interface IBiosBaselineStore
{
    Task<IReadOnlyList<BiosBaseline>> GetAllAsync(CancellationToken ct);
    Task<BiosBaseline?> GetAsync(Guid id, CancellationToken ct);
    Task<BiosBaseline> CreateAsync(BiosBaselineRequest request, string? user, DateTime at, CancellationToken ct);
    /// <summary>
    /// Null when no baseline has that id.
    /// </summary>
    Task<BiosBaseline?> UpdateAsync(Guid id, BiosBaselineRequest request, string? user, DateTime at, CancellationToken ct);
    /// <summary>
    /// False when there was nothing to delete.
    /// </summary>
    Task<bool> DeleteAsync(Guid id, CancellationToken ct);
}

/// <summary>
///     Asks an agent to collect its BIOS; Protocol §9.7.
/// </summary>
public interface IBiosSender
{
    /// <summary>
    /// The outcome says whether the request could be sent, not whether a report came back.
    /// </summary>
    Task<BiosSendOutcome> RequestCollectAsync(Guid agentId, CancellationToken ct);
}
