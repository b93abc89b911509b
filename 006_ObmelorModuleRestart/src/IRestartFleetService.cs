namespace Obmelor.Module.Restart;

/// <summary>
/// The fleet's restart state as one snapshot.
/// </summary>
public interface IRestartFleetService
{
    /// <summary>Builds the current snapshot.</summary>
    Task<RestartFleetView> GetAsync(CancellationToken ct = default);
}
