using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>
/// Once a day, asks every connected agent whose settings are older than half a day to read its BIOS
/// again, so settings changed at the machine show up without a reconnect.
/// </summary>
public sealed class BiosDailyRefresher : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<BiosDailyRefresher> _logger;

    public BiosDailyRefresher(IServiceScopeFactory scopes, ILogger<BiosDailyRefresher> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first pass runs one full interval after start; connecting agents are asked on connect.
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // A fresh scope per pass.
                await using var scope = _scopes.CreateAsyncScope();
                var host = scope.ServiceProvider.GetRequiredService<IModuleHost>();
                var sender = scope.ServiceProvider.GetRequiredService<IBiosSender>();
                var connected = host.GetConnectedAgentIds();
                var collected = await scope.ServiceProvider.GetRequiredService<IBiosStore>()
                    .GetCollectedAtAsync(connected, stoppingToken);
                var sent = 0;
                foreach (var agentId in connected)
                {
                    if (collected.TryGetValue(agentId, out var at) && DateTime.Now - at < Interval / 2)
                        continue;
                    if (await sender.RequestCollectAsync(agentId, stoppingToken) == BiosSendOutcome.Sent)
                        sent++;
                }
                _logger.LogInformation("BIOS: daily refresh asked {Sent} of {Total} connected agents", sent, connected.Count);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One pass failing must not end the recurring daily refresh.
                _logger.LogError(ex, "BIOS: the daily refresh failed");
            }
        }
    }
}
