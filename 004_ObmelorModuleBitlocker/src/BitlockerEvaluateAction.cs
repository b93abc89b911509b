/*
 * Runs as a scheduled job that sends enforcement to the whole fleet and reports how many applies
 * went out. The scheduler reads the action type, the two text keys and the permission, and
 * ExecuteAsync hands the whole run to the enforcement service's fleet pass.
 */
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>Scheduled job: re-evaluates every connected agent against its effective BitLocker policy.</summary>
public sealed class BitlockerEvaluateAction : ISchedulableAction
{
    private readonly IBitlockerEnforcement _enforcement;
    private readonly ILogger<BitlockerEvaluateAction> _logger;

    public BitlockerEvaluateAction(IBitlockerEnforcement enforcement, ILogger<BitlockerEvaluateAction> logger)
    {
        _enforcement = enforcement;
        _logger = logger;
    }

    public string ActionType => "bitlocker.evaluate";
    public string DisplayNameKey => "Bitlocker.Scheduler.Evaluate.Title";
    public string DescriptionKey => "Bitlocker.Scheduler.Evaluate.Description";
    /// <summary>
    /// Anyone scheduling this job needs the module's manage permission, not just the view one.
    /// </summary>
    public string RequiredPermission => BitlockerModule.ManagePermission;

    public async Task<SchedulableActionResult> ExecuteAsync(SchedulableActionContext context, CancellationToken ct)
    {
        var sent = await _enforcement.ReevaluateFleetAsync(ct);
        // The job name goes through Sanitize before it reaches the log, and the same count the
        // fleet pass returned becomes the job's result.
        _logger.LogInformation("BitLocker: scheduled job '{Job}' sent {Count} applies", BitlockerMessageHandler.Sanitize(context.JobName), sent);
        return SchedulableActionResult.Ok(sent);
    }
}
