/*
 * Runs the automatic BitLocker protect pass on a fixed interval for as long as the host runs. The
 * interval is read once from configuration in the constructor. Each pass waits first, then opens a
 * fresh service scope, asks the protect-and-manage service to run, and logs how many agents it
 * started. A failed pass is logged and the loop carries on; only stopping ends it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The automatic protect path: every <c>Bitlocker:AutoProtect:IntervalSeconds</c> (default 60) it runs
/// <see cref="IBitlockerProtectAndManage.RunAutoAsync"/> in a scope of its own.
/// </summary>
public sealed class BitlockerAutoEvaluator : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<BitlockerAutoEvaluator> _logger;
    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;

    public BitlockerAutoEvaluator(IServiceScopeFactory scopes, IConfiguration configuration, ILogger<BitlockerAutoEvaluator> logger, TimeProvider? time)
    {
        _scopes = scopes;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        // A missing, non-numeric, zero or negative value gives 60 seconds; "30" gives 30 seconds.
        _interval = TimeSpan.FromSeconds(int.TryParse(configuration["Bitlocker:AutoProtect:IntervalSeconds"], out var s) && s > 0 ? s : 60);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Because the wait comes before the pass, the first pass starts one interval after
            // start. The delay is measured by the injected TimeProvider, or the system clock when
            // none is given. Cancellation here throws outside the try and ends the loop.
            await Task.Delay(_interval, _time, stoppingToken);
            try
            {
                using var scope = _scopes.CreateScope();
                var started = await scope.ServiceProvider.GetRequiredService<IBitlockerProtectAndManage>().RunAutoAsync(stoppingToken);
                if (started > 0)
                    _logger.LogInformation("BitLocker: started automatic protection on {Count} agents", started);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the exception's type name is logged, not its message.
                _logger.LogWarning("BitLocker: the automatic protect pass failed ({Error})", ex.GetType().Name);
            }
        }
    }
}
