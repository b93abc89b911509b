using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// When enforcement runs: an agent connects or reports its status (the status handler, registered first, has
/// stored it by then), or the targeting changes for one agent or the fleet.
/// </summary>
public sealed class BitlockerEnforcementTriggers :
    IAgentEventHandler<AgentConnectedEvent>,
    IAgentEventHandler<ModuleMessageReceivedEvent>,
    IEventHandler<BitlockerTargetingChangedEvent>
{
    private readonly IBitlockerEnforcement _enforcement;
    private readonly ILogger<BitlockerEnforcementTriggers> _logger;

    public BitlockerEnforcementTriggers(IBitlockerEnforcement enforcement, ILogger<BitlockerEnforcementTriggers> logger)
    {
        _enforcement = enforcement;
        _logger = logger;
    }

    public Task HandleAsync(AgentConnectedEvent e, CancellationToken ct) => _enforcement.EvaluateAndApplyAsync(e.AgentId, ct);

    public Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct) =>
        string.Equals(e.Message.ModuleId, "bitlocker", StringComparison.OrdinalIgnoreCase) && e.Message.Type == "status"
            ? _enforcement.EvaluateAndApplyAsync(e.AgentId, ct)
            : Task.CompletedTask;

    public async Task HandleAsync(BitlockerTargetingChangedEvent e, CancellationToken ct)
    {
        if (e.AgentId is { } agentId)
        {
            await _enforcement.ReevaluateAsync(agentId, ct);
            return;
        }
        var sent = await _enforcement.ReevaluateFleetAsync(ct);
        _logger.LogInformation("BitLocker: targeting changed, {Count} applies sent", sent);
    }
}
