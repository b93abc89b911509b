namespace Obmelor.Module.Power;

/// <summary>
/// Where a host stands on power, shown as one control that never changes shape (Consistency §6).
/// </summary>
public enum PowerSyncStatus
{
    /// <summary>An apply has been sent and the host has not reported back yet.</summary>
    Applying,
    /// <summary>The host's reported values match its effective policy.</summary>
    InSync,
    /// <summary>The host is not converged.</summary>
    Drift,
    /// <summary>The host has no effective policy.</summary>
    Unmanaged,
}
