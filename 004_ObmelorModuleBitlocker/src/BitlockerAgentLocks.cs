using System.Collections.Concurrent;

namespace Obmelor.Module.Bitlocker;

/// <summary>One BitLocker operation per agent at a time, across every caller in the process.</summary>
public sealed class BitlockerAgentLocks
{
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    /// <summary>Waits for the agent's slot; disposing the result releases it once.</summary>
    public async Task<IDisposable> AcquireAsync(Guid agentId, CancellationToken ct)
    {
        var gate = _locks.GetOrAdd(agentId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Releaser(gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                gate.Release();
        }
    }
}
