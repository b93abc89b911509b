using Obmelor.Module.Abstractions;
using Obmelor.Server.Services;

namespace Obmelor.Server.Scheduling;

/// <summary>
/// Runs the enabled scheduled jobs: about once a minute it runs each job whose cron expression
/// fired, on the server's wall clock, since the last check and since the job was made, and stores
/// the result. The first check covers only the time since the start; a time missed while the server
/// was down is not run.
/// </summary>
public sealed class ScheduledJobWorker : BackgroundService
{
    private readonly ScheduledJobStore _jobs;
    private readonly ScheduledActionRunner _runner;
    private readonly IModuleCron _cron;
    private readonly ILocalizationService _text;
    private readonly ILogger<ScheduledJobWorker> _logger;

    public ScheduledJobWorker(ScheduledJobStore jobs, ScheduledActionRunner runner, IModuleCron cron, ILocalizationService text, ILogger<ScheduledJobWorker> logger)
    {
        _jobs = jobs;
        _runner = runner;
        _cron = cron;
        _text = text;
        _logger = logger;
    }

    /// <summary>
    /// Runs each enabled job with a firing after <paramref name="since"/> (or after the job was made,
    /// if later) and up to <paramref name="now"/>, with the job's name as
    /// <see cref="SchedulableActionContext.JobName"/>.
    /// </summary>
    public async Task RunDueAsync(DateTime since, DateTime now, CancellationToken ct = default)
    {
        foreach (var job in await _jobs.ListAsync(ct))
        {
            var from = (job.CreatedAt > since ? job.CreatedAt : since).AddTicks(1);
            if (!job.Enabled || from >= now || _cron.WallClockOccurrences(job.CronExpression, from, now, 1).Count == 0)
                continue;
            string result;
            try
            {
                result = _text.Get("Scheduler.Result", (await _runner.RunAsync(job.Id, job.ActionType, job.Name, ct)).AffectedCount);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                result = _text.Get("Scheduler.Failed", e.Message);
            }
            await _jobs.RecordRunAsync(job.Id, now, result, ct);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var since = DateTime.Now;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var now = DateTime.Now;
            try
            {
                await RunDueAsync(since, now, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Scheduler: the check for due jobs failed");
            }
            since = now;
        }
    }
}
