namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The agents' last reported volumes (<c>Mod_bitlocker_Volumes</c>) and collection errors
/// (<c>Mod_bitlocker_CollectionErrors</c>).
/// </summary>
public interface IBitlockerVolumeStore
{
    /// <summary>Replaces the agent's volumes with the report's.</summary>
    Task SaveReportAsync(Guid agentId, BitlockerStatusReport report, DateTime at, CancellationToken ct);

    /// <summary>Records a failed collection; the stored volumes are kept.</summary>
    Task SaveErrorAsync(Guid agentId, string error, DateTime at, CancellationToken ct);
}
