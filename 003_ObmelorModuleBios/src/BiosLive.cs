using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// Watching the fleet for a BIOS page to re-read itself by. <paramref name="accept"/> carries the page's
/// filter, so that only the updates it cares about make it reload.
/// </summary>
internal static class BiosLive
{
    public static async Task<IAsyncDisposable?> WatchFleetAsync(
        IServiceProvider services, ILogger logger, Func<Task> reload, Func<ModuleAgentUpdate, bool>? accept = null)
    {
        // With no watcher registered the page works without live updates; null tells the caller
        // there is nothing to stop later.
        if (services.GetService<IModuleAgentWatcher>() is not { } watcher)
        {
            return null;
        }

        try
        {
            // Only bios updates pass, compared case-insensitively, and then only those the page's
            // filter accepts; with no filter every bios update reloads.
            return await watcher.WatchFleetAsync(update =>
                string.Equals(update.ModuleId, "bios", StringComparison.OrdinalIgnoreCase)
                && (accept is null || accept(update))
                    ? reload()
                    : Task.CompletedTask);
        }
        catch (Exception exception)
        {
            // The page reads once on its own terms; only the live part is lost.
            logger.LogWarning(exception,
                "BIOS: live updates are unavailable - this screen will not refresh by itself");

            return null;
        }
    }

    /// <summary>
    /// Accepts the null WatchFleetAsync may return, so a page can always call this on disposal.
    /// </summary>
    public static async ValueTask StopAsync(IAsyncDisposable? watch, ILogger logger)
    {
        if (watch is null)
        {
            return;
        }

        try
        {
            await watch.DisposeAsync();
        }
        catch (Exception exception)
        {
            // A failed close is only logged at Debug: the page is going away and nothing further
            // depends on the subscription.
            logger.LogDebug(exception, "BIOS: the live-update subscription did not close cleanly");
        }
    }
}
