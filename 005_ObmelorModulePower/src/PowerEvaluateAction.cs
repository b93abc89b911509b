/*
 * Runs as a scheduled job. It asks the power enforcement service to re-evaluate every connected
 * agent, logs the job name with the number of agents it evaluated, and returns that number as the
 * job's successful result.
 */
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Power;

/// <summary>
/// Schedulable action that re-evaluates every connected agent's active power plan
/// and converges them, returning the number of agents evaluated.
/// </summary>
public sealed class PowerEvaluateAction : ISchedulableAction
{
    private readonly IPowerEnforcement _enforcement;
    private readonly Microsoft.Extensions.Logging.ILogger<PowerEvaluateAction> _logger;

    public PowerEvaluateAction(IPowerEnforcement enforcement,
        Microsoft.Extensions.Logging.ILogger<PowerEvaluateAction> logger)
    {
        _enforcement = enforcement;
        _logger = logger;
    }

    public string ActionType => "power.evaluate";
    public string DisplayNameKey => "Power.Scheduler.Evaluate.Title";
    public string DescriptionKey => "Power.Scheduler.Evaluate.Description";
    public string RequiredPermission => "power.manage";

    public async Task<SchedulableActionResult> ExecuteAsync(SchedulableActionContext context,
        CancellationToken ct)
    {
        // The count returned here is both logged and passed to Ok as the result value. The token
        // is forwarded so the job can be cancelled.
        var evaluated = await _enforcement.ReevaluateFleetAsync(ct);
        // The job name goes through PowerController.Sanitize before it reaches the log. The count
        // is logged unchanged.
        _logger.LogInformation("Power: scheduled job '{Job}' converged {Count} connected agents",
            PowerController.Sanitize(context.JobName), evaluated);
        return SchedulableActionResult.Ok(evaluated);
    }
}
