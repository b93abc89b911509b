namespace Obmelor.Module.Abstractions;

/// <summary>
/// Subscribes to the updates sent through <see cref="IModuleAgentNotifier"/>. Disposing the result
/// ends the subscription; callbacks may arrive on any thread.
/// </summary>
public interface IModuleAgentWatcher
{
    /// <summary>Updates for one agent, and module-wide updates.</summary>
    Task<IAsyncDisposable> WatchAsync(Guid agentId, Func<ModuleAgentUpdate, Task> onUpdate, CancellationToken ct = default);

    /// <summary>Every update.</summary>
    Task<IAsyncDisposable> WatchFleetAsync(Func<ModuleAgentUpdate, Task> onUpdate, CancellationToken ct = default);
}
