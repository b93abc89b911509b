using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Events;

/// <summary>
/// Hands an event to every registered handler of its type, in a fresh DI scope per event. Each
/// handler runs on its own: one that throws is logged and the others still run.
/// </summary>
public sealed class EventDispatcher : IEventPublisher
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<EventDispatcher> _logger;

    public EventDispatcher(IServiceScopeFactory scopes, ILogger<EventDispatcher> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <inheritdoc />
    public ValueTask PublishAsync<TEvent>(TEvent @event, CancellationToken ct = default) where TEvent : IObmelorEvent =>
        new(DispatchAsync<IEventHandler<TEvent>>(h => h.HandleAsync(@event, ct), typeof(TEvent).Name));

    /// <summary>
    /// Raises an agent event (<see cref="AgentConnectedEvent"/>, <see cref="ModuleMessageReceivedEvent"/>)
    /// to every <see cref="IAgentEventHandler{TEvent}"/>.
    /// </summary>
    public Task RaiseAgentEventAsync<TEvent>(TEvent @event, CancellationToken ct = default) =>
        DispatchAsync<IAgentEventHandler<TEvent>>(h => h.HandleAsync(@event, ct), typeof(TEvent).Name);

    private async Task DispatchAsync<THandler>(Func<THandler, Task> handle, string eventName) where THandler : notnull
    {
        await using var scope = _scopes.CreateAsyncScope();
        IEnumerable<THandler> handlers;
        try
        {
            handlers = scope.ServiceProvider.GetServices<THandler>().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not create the handlers for {Event}", eventName);
            return;
        }

        foreach (var handler in handlers)
        {
            try
            {
                await handle(handler);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Handler {Handler} failed on {Event}", handler.GetType().Name, eventName);
            }
        }
    }
}
