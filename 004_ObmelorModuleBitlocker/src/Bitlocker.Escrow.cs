/*
 * Pairs each protect operation's wait, keyed by agent and protector id, with the server's stored
 * confirmation; callers await WaitAsync, then call Forget to drop the entry.
 */
using System.Collections.Concurrent;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Routes a server-side "key stored" confirmation to the protect operation that started the wait.
/// </summary>
public sealed class BitlockerEscrowSignals
{
    private readonly ConcurrentDictionary<(Guid AgentId, string ProtectorId), TaskCompletionSource> _waiting = new();

    /// <summary>
    /// Repeat calls for one key share a single task, and asynchronous continuations keep awaiters
    /// off the thread that calls Stored.
    /// </summary>
    public Task WaitAsync(Guid agentId, string protectorId) =>
        _waiting.GetOrAdd((agentId, protectorId), _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    public void Forget(Guid agentId, string protectorId) =>
        _waiting.TryRemove((agentId, protectorId), out _);

    public void Stored(Guid agentId, IEnumerable<string> protectorIds)
    {
        // Ids with no registered wait are skipped.
        foreach (var id in protectorIds)
            if (_waiting.TryGetValue((agentId, id), out var waiter))
                waiter.TrySetResult();
    }
}
