namespace Obmelor.Module.Abstractions;

/// <summary>
/// Handles an event published through <see cref="IEventPublisher"/>.
/// </summary>
public interface IEventHandler<in TEvent>
{
    Task HandleAsync(TEvent e, CancellationToken ct);
}
