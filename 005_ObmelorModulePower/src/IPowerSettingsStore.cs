namespace Obmelor.Module.Power;

/// <summary>
/// The enforcement switch. Read fresh on every decision (Validation §3) — a toggle must take
/// effect without restarting the server.
/// </summary>
public interface IPowerSettingsStore
{
    /// <summary>
    /// Call on each decision rather than caching, so a toggle applies at once.
    /// </summary>
    Task<PowerSettings> GetAsync(CancellationToken ct);
    /// <summary>
    /// Turns enforcement on or off.
    /// </summary>
    Task SetEnforcementEnabledAsync(bool enabled, CancellationToken ct);
    /// <summary>
    /// Turns automatic convergence on or off.
    /// </summary>
    Task SetAutoConvergeEnabledAsync(bool enabled, CancellationToken ct);
}
