namespace Obmelor.Shared.Restart;

/// <summary>
/// One recurring maintenance window, in the agent's local time.
/// </summary>
public sealed record RestartWindow
{
    /// <summary>Days the window opens on: bit 0 is Monday, 1..127.</summary>
    public int DayMask { get; init; }

    /// <summary>Minute of day the window opens, 0..1439.</summary>
    public int StartMinute { get; init; }

    /// <summary>Length of the window in minutes, 1..1440; it may run past midnight.</summary>
    public int DurationMinutes { get; init; }
}
