/*
 * Hooks a screen's reload callback to fleet-wide agent updates and later closes that subscription.
 * Only updates whose module id is "restart" (any casing) trigger a reload. Both methods log
 * failures instead of throwing, so without a watcher the screen still works, just without
 * refreshing itself; the possibly-null handle from WatchFleetAsync is what StopAsync expects.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Restart;

internal static class RestartLive
{
    /// <summary>Restart changes re-read the view; null = live updates are not available.</summary>
    public static async Task<IAsyncDisposable?> WatchFleetAsync(
        IServiceProvider services, ILogger logger, Func<Task> reload)
    {
        var watcher = services.GetService<IModuleAgentWatcher>();
        if (watcher is null)
        {
            return null;
        }
        try
        {
            // CancellationToken.None ties the subscription's lifetime to the returned handle
            // rather than to any caller's token.
            return await watcher.WatchFleetAsync(u =>
                string.Equals(u.ModuleId, "restart", StringComparison.OrdinalIgnoreCase)
                    ? reload()
                    : Task.CompletedTask, CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Restart: live updates are unavailable - this screen will not refresh by itself");
            return null;
        }
    }

    public static async ValueTask StopAsync(IAsyncDisposable? watch, ILogger logger)
    {
        // A null handle, meaning live updates never started, needs no cleanup.
        if (watch is null)
        {
            return;
        }
        try
        {
            await watch.DisposeAsync();
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Restart: the live-update subscription did not close cleanly");
        }
    }
}
