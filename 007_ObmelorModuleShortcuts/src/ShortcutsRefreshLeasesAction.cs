using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Shortcuts;

/// <summary>"Send every connected agent its shortcut set now", renewing the leases without waiting for the periodic refresh.</summary>
public sealed class ShortcutsRefreshLeasesAction(IShortcutsPusher pusher) : ISchedulableAction
{
    public string ActionType => "shortcuts.refresh-leases";
    public string DisplayNameKey => "Shortcuts.Scheduler.RefreshLeases.Title";
    public string DescriptionKey => "Shortcuts.Scheduler.RefreshLeases.Description";
    public string RequiredPermission => "shortcuts.manage";

    public async Task<SchedulableActionResult> ExecuteAsync(SchedulableActionContext context, CancellationToken ct) =>
        SchedulableActionResult.Ok(await pusher.PushFleetAsync(force: true, ct));
}
