namespace Obmelor.Module.Restart;

/// <summary>Persistence for the module settings row.</summary>
public interface IRestartSettingsStore
{
    /// <summary>Returns the settings row. The row always exists; install seeds it.</summary>
    Task<RestartSettings> GetAsync(CancellationToken ct = default);

    /// <summary>
    /// Flips the kill switch: just the one bit, and it advances <c>SettingsVersion</c> in the same
    /// transaction. Disabling must remove restart actions from every agent's buffer without waiting
    /// for a policy edit, and that only happens if the version moves with it.
    /// </summary>
    Task SetEnforcementEnabledAsync(bool enabled, CancellationToken ct);

    /// <summary>Sets the default lease duration, bumping <c>SettingsVersion</c> (the buffer carries it).</summary>
    Task SetLeaseDaysAsync(int days, CancellationToken ct);
}
