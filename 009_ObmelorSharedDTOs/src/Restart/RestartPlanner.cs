namespace Obmelor.Shared.Restart;

/// <summary>
/// Planning constants shared by the server's checks and the agent's schedule.
/// </summary>
public static class RestartPlanner
{
    /// <summary>The shortest gap allowed between two scheduled restarts.</summary>
    public static readonly TimeSpan ScheduledGrace = TimeSpan.FromHours(1);
}
