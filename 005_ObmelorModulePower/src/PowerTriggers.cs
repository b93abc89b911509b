using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Power;

/// <summary>
/// The events the power module reacts to, and what each reaction does.
/// </summary>
/// <remarks>
/// <para>
/// One class, three handlers: an agent connecting, an agent's reply, and a change of targeting
/// that no agent caused.
/// </para>
/// <para>
/// <b>Connect applies before it asks.</b> Both are skipped while the agent is still inside its
/// status window.
/// </para>
/// </remarks>
public sealed class PowerTriggers :
    IAgentEventHandler<AgentConnectedEvent>,
    IAgentEventHandler<ModuleMessageReceivedEvent>,
    IEventHandler<PowerTargetingChangedEvent>
{
    private readonly IPowerSender _sender;
    private readonly IPowerEnforcement _enforcement;
    private readonly PowerStatusThrottle _throttle;
    private readonly ILogger<PowerTriggers> _logger;

    public PowerTriggers(
        IPowerSender sender, IPowerEnforcement enforcement, PowerStatusThrottle throttle,
        ILogger<PowerTriggers> logger)
    {
        _sender = sender;
        _enforcement = enforcement;
        _throttle = throttle;
        _logger = logger;
    }

    /// <summary>
    /// A device has checked in. If it has been long enough, apply what is configured, then ask it
    /// what it is actually doing.
    /// </summary>
    public async Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        // The hostname is passed through Sanitize before it goes into any log line.
        var target = PowerController.Sanitize(e.Hostname);

        // TryEnter both checks and records, so it is the one place the decision is made.
        if (!_throttle.TryEnter(e.AgentId, e.OccurredAt))
        {
            _logger.LogDebug("Power: agent {Hostname} reconnected within the status window - not asking again", target);
            return;
        }

        // Enforcement first: a device that never answers still gets corrected.
        await _enforcement.EvaluateAndApplyAsync(e.AgentId, ct);

        var outcome = await _sender.SendStatusAsync(e.AgentId, ct);

        // Any outcome other than Sent is only logged; the slot stays spent, so no further ask goes
        // out until the window passes.
        if (outcome == PowerSendOutcome.Sent)
            _logger.LogDebug("Power: asked agent {Hostname} for its power state on check-in", target);
        else
            _logger.LogDebug("Power: agent {Hostname} was not asked for its power state on check-in ({Outcome})",
                target, outcome);
    }

    /// <summary>
    /// Re-enforce once a device has reported where it actually is.
    /// </summary>
    /// <remarks>
    /// Every status result from the power module is judged, whether or not the hub asked for it.
    /// </remarks>
    public Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct) =>
        PowerIngest.Is(e, PowerMessages.StatusResult)
            ? _enforcement.EvaluateAndApplyAsync(e.AgentId, ct)
            : Task.CompletedTask;

    /// <summary>
    /// The targeting has changed. Fleet-wide when the event names no agent, otherwise just the
    /// affected agent.
    /// </summary>
    public async Task HandleAsync(PowerTargetingChangedEvent e, CancellationToken ct)
    {
        // An agent-specific change is not throttled, so it does not spend or check the slot used
        // by check-ins.
        if (e.AgentId is { } agentId)
        {
            // Enforcement before the ask, and not throttled - this was caused by a person, so the
            // device should find out now.
            await _enforcement.EvaluateAndApplyAsync(agentId, ct);
            await _sender.SendStatusAsync(agentId, ct);
            return;
        }

        // A fleet-wide change does not ask any device for its state; it only evaluates and
        // applies.
        var applied = await _enforcement.EvaluateFleetAsync(ct);

        _logger.LogInformation("Power: targeting changed - converged {Count} connected agents", applied);
    }
}
