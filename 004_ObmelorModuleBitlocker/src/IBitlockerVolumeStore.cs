namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The agents' last reported volumes (<c>Mod_bitlocker_Volumes</c>) and collection errors
/// (<c>Mod_bitlocker_CollectionErrors</c>).
/// </summary>
public interface IBitlockerVolumeStore
{
    /// <summary>Replaces the agent's volumes with the report's and clears its collection error.</summary>
    Task SaveReportAsync(Guid agentId, BitlockerStatusReport report, DateTime at, CancellationToken ct);

    /// <summary>Records a failed collection; the stored volumes are kept.</summary>
    Task SaveErrorAsync(Guid agentId, string error, DateTime at, CancellationToken ct);

    Task<BitlockerVolumesView> GetAsync(Guid agentId, CancellationToken ct);

    /// <summary>The volumes of several agents in one query; an agent with none has no entry.</summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<BitlockerVolume>>> GetManyAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken ct);
}
