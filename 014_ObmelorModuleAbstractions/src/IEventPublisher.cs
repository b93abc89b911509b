namespace Obmelor.Module.Abstractions;

/// <summary>
/// Publishes events to every registered <see cref="IEventHandler{TEvent}"/>.
/// </summary>
public interface IEventPublisher
{
    ValueTask PublishAsync<TEvent>(TEvent @event, CancellationToken ct = default) where TEvent : IObmelorEvent;
}
