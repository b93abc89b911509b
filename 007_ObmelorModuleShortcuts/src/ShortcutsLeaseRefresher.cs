using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Sends every connected agent its set again every Modules:Shortcuts:LeaseRefreshHours (24 by
/// default, at least 1), so no lease lapses on an agent that stays connected.
/// </summary>
public sealed class ShortcutsLeaseRefresher(IServiceScopeFactory scopes, IConfiguration configuration, ILogger<ShortcutsLeaseRefresher> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var hours = Math.Max(1, configuration.GetValue<int>("Modules:Shortcuts:LeaseRefreshHours", 24));
        using var timer = new PeriodicTimer(TimeSpan.FromHours(hours));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                var pushed = await scope.ServiceProvider.GetRequiredService<IShortcutsPusher>().PushFleetAsync(force: true, stoppingToken);
                logger.LogInformation("Shortcuts: lease refresh sent the effective set to {Count} connected agents", pushed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One failed pass must not end the refresh.
                logger.LogError(ex, "Shortcuts: the lease refresh failed");
            }
        }
    }
}
