/*
 * Runs a hosted loop for the host's lifetime: on each timer tick it opens a DI scope, asks the
 * scoped IRestartPolicyPusher to push to the whole fleet, and logs how many agents received it. A
 * failing pass is logged and the loop waits for the next tick. Cancelling stoppingToken ends the
 * loop.
 */
namespace Obmelor.Module.Restart;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// The periodic re-push of the effective policy to connected agents, every
/// LeaseRefreshHours (24 by default, at least 1).
/// </summary>
public sealed class RestartLeaseRefresher : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IConfiguration _configuration;
    private readonly ILogger<RestartLeaseRefresher> _logger;

    public RestartLeaseRefresher(
        IServiceScopeFactory scopes, IConfiguration configuration, ILogger<RestartLeaseRefresher> logger)
    {
        _scopes = scopes;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is read once at startup, so a changed setting takes effect only after a
        // restart. A configured 0 or -3 becomes 1 hour.
        var hours = Math.Max(1, _configuration.GetValue<int>("Modules:Restart:LeaseRefreshHours", 24));
        using var timer = new PeriodicTimer(TimeSpan.FromHours(hours));
        // The first tick arrives one full interval after start, so nothing is pushed at startup.
        // Cancellation makes the wait throw OperationCanceledException, which leaves the method.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // A fresh scope per tick.
                await using var scope = _scopes.CreateAsyncScope();
                var pushed = await scope.ServiceProvider.GetRequiredService<IRestartPolicyPusher>().PushFleetAsync(stoppingToken);
                _logger.LogInformation(
                    "Restart: daily lease refresh sent the effective policy to {Count} connected agents", pushed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One pass failing must not end the recurring daily push.
                _logger.LogError(ex, "Restart: the daily lease refresh failed");
            }
        }
    }
}
