namespace Obmelor.Module.Abstractions;

/// <summary>
/// An event published through <see cref="IEventPublisher"/>.
/// </summary>
public interface IObmelorEvent
{
    DateTime OccurredAt { get; }
}
