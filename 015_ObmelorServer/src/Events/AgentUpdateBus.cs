/*
 * Keeps live subscriptions in a concurrent dictionary used as a set. WatchAsync and
 * WatchFleetAsync add one, and disposing it removes it. Each notify call awaits every matching
 * callback in turn, so a publish completes only after all of those watchers have handled it.
 */
using System.Collections.Concurrent;
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Events;

/// <summary>
/// In-process publish/subscribe from <see cref="IModuleAgentNotifier"/> to the
/// <see cref="IModuleAgentWatcher"/> subscriptions. Module-wide updates carry
/// <see cref="Guid.Empty"/> and reach every watcher.
/// </summary>
public sealed class AgentUpdateBus : IModuleAgentNotifier, IModuleAgentWatcher
{
    /// <summary>
    /// Only the keys matter. Subscriptions are matched by instance, so each watch call gets its own
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<Subscription, byte> _subscriptions = new();
    private readonly ILogger<AgentUpdateBus> _logger;

    public AgentUpdateBus(ILogger<AgentUpdateBus> logger) => _logger = logger;

    /// <inheritdoc />
    public Task NotifyAsync(Guid agentId, string moduleId, CancellationToken ct = default) =>
        PublishAsync(new ModuleAgentUpdate(agentId, moduleId));

    /// <inheritdoc />
    public Task NotifyModuleAsync(string moduleId, CancellationToken ct = default) =>
        PublishAsync(new ModuleAgentUpdate(Guid.Empty, moduleId));

    /// <inheritdoc />
    public Task<IAsyncDisposable> WatchAsync(Guid agentId, Func<ModuleAgentUpdate, Task> onUpdate, CancellationToken ct = default) =>
        Task.FromResult(Subscribe(agentId, onUpdate));

    /// <inheritdoc />
    public Task<IAsyncDisposable> WatchFleetAsync(Func<ModuleAgentUpdate, Task> onUpdate, CancellationToken ct = default) =>
        Task.FromResult(Subscribe(null, onUpdate));

    /// <summary>
    /// A null agent id marks a fleet subscription, which receives every update.
    /// </summary>
    private IAsyncDisposable Subscribe(Guid? agentId, Func<ModuleAgentUpdate, Task> onUpdate)
    {
        var subscription = new Subscription(this, agentId, onUpdate);
        _subscriptions[subscription] = 0;
        return subscription;
    }

    private async Task PublishAsync(ModuleAgentUpdate update)
    {
        // Keys returns a snapshot, so watchers may subscribe or dispose during the loop. A watcher
        // disposed mid-publish can still be called this once.
        foreach (var subscription in _subscriptions.Keys)
        {
            // Skips an agent-bound watcher only when the update names a different agent. Example:
            // a watcher for A gets updates for A and for Guid.Empty but not for B, while a fleet
            // watcher gets all three.
            if (subscription.AgentId is { } id && update.AgentId != Guid.Empty && update.AgentId != id)
                continue;
            try
            {
                await subscription.OnUpdate(update);
            }
            catch (Exception ex)
            {
                // A throwing watcher is logged, and the remaining watchers still run.
                _logger.LogWarning(ex, "A watcher of module {ModuleId} failed", update.ModuleId);
            }
        }
    }

    private sealed class Subscription(AgentUpdateBus bus, Guid? agentId, Func<ModuleAgentUpdate, Task> onUpdate) : IAsyncDisposable
    {
        public Guid? AgentId => agentId;
        public Func<ModuleAgentUpdate, Task> OnUpdate => onUpdate;

        public ValueTask DisposeAsync()
        {
            // Disposing twice does nothing more: the second TryRemove finds no entry.
            bus._subscriptions.TryRemove(this, out _);
            return ValueTask.CompletedTask;
        }
    }
}
