using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>Live updates for open BitLocker views: the host's agent notifications, narrowed to this module.</summary>
public sealed class BitlockerLiveFeature : IModuleLiveFeature
{
    private readonly IModuleAgentWatcher _watcher;

    public BitlockerLiveFeature(IModuleAgentWatcher watcher)
    {
        _watcher = watcher;
    }

    /// <summary>Calls <paramref name="onChange"/> whenever the module stores something for the agent; dispose to stop.</summary>
    public Task<IAsyncDisposable> WatchAsync(Guid agentId, Func<Task> onChange, CancellationToken ct = default) =>
        _watcher.WatchAsync(agentId, u => u.ModuleId == "bitlocker" ? onChange() : Task.CompletedTask, ct);
}
