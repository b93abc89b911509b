using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Restart;

/// <summary>
/// One catalog card for "push the effective policy to every agent now", so an admin who does not
/// want to wait for the next periodic refresh can ask for it.
/// </summary>
public sealed class RestartRefreshLeasesAction : ISchedulableAction
{
    private readonly IRestartPolicyPusher _pusher;

    public RestartRefreshLeasesAction(IRestartPolicyPusher pusher) => _pusher = pusher;

    /// <summary>
    /// This string identifies scheduled entries of this action, so changing it orphans existing
    /// schedules.
    /// </summary>
    public string ActionType => "restart.refresh-leases";
    public string DisplayNameKey => "Restart.Scheduler.RefreshLeases.Title";
    public string DescriptionKey => "Restart.Scheduler.RefreshLeases.Description";
    /// <summary>
    /// Only callers holding restart.manage can schedule or run this action.
    /// </summary>
    public string RequiredPermission => "restart.manage";

    /// <summary>
    /// Pushes the effective policy to the fleet and reports how many agents it was sent to.
    /// </summary>
    public async Task<SchedulableActionResult> ExecuteAsync(SchedulableActionContext context, CancellationToken ct)
    {
        // The count is the number of agents the policy was sent to, not the number that
        // acknowledged it.
        var pushed = await _pusher.PushFleetAsync(ct);
        return SchedulableActionResult.Ok(pushed);
    }
}
