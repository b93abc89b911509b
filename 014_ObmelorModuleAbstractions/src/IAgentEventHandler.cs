namespace Obmelor.Module.Abstractions;

/// <summary>
/// Handles an agent event (<see cref="AgentConnectedEvent"/>, <see cref="ModuleMessageReceivedEvent"/>).
/// Every registered handler receives every event of its type.
/// </summary>
public interface IAgentEventHandler<in TEvent>
{
    Task HandleAsync(TEvent e, CancellationToken ct);
}
