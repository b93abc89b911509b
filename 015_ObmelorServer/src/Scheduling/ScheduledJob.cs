namespace Obmelor.Server.Scheduling;

/// <summary>
/// One row of <c>ScheduledJobs</c>: a named job that runs an <see cref="Obmelor.Module.Abstractions.ISchedulableAction"/>
/// when its cron expression fires. <see cref="LastResult"/> is the text the scheduler page shows.
/// </summary>
public sealed class ScheduledJob
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public string CronExpression { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastRunAt { get; set; }
    public string? LastResult { get; set; }
}
