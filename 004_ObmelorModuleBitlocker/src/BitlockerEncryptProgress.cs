/*
 * Background loop that follows running encryptions. Each minute, in a fresh scope, it asks every
 * connected agent that has a running encrypt operation for its status. It then calls
 * UpdateProgressAsync, which judges the operations from the stored volumes.
 */
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Follows running encryptions: every minute it asks each connected agent with one for its status, and moves the
/// operations on from the status stored.
/// </summary>
public sealed class BitlockerEncryptProgress : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<BitlockerEncryptProgress> _logger;

    public BitlockerEncryptProgress(IServiceScopeFactory scopes, ILogger<BitlockerEncryptProgress> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes first, so the first pass runs one interval after start; a stop
            // during the delay throws and ends the loop.
            await Task.Delay(Interval, stoppingToken);
            try
            {
                using var scope = _scopes.CreateScope();
                var services = scope.ServiceProvider;
                // Taken once per pass, so offline agents get no request; their clock is restarted
                // by the connect handler when they return.
                var connected = services.GetRequiredService<IModuleHost>().GetConnectedAgentIds();
                foreach (var op in await services.GetRequiredService<IBitlockerProtectOpStore>().GetRunningAsync(BitlockerProtectOp.EncryptKind, stoppingToken))
                    if (connected.Contains(op.AgentId))
                        await BitlockerService.RequestStatusAsync(services.GetRequiredService<IModuleMessageSender>(), op.AgentId, stoppingToken);
                // Reads whatever status is stored right now, so answers to the requests just sent
                // may only count on a later pass.
                await services.GetRequiredService<IBitlockerEncryptAndManage>().UpdateProgressAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the exception type is logged, and the loop carries on at the next interval.
                _logger.LogWarning("BitLocker: the encryption progress pass failed ({Error})", ex.GetType().Name);
            }
        }
    }
}
