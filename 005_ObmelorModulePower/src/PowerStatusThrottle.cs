using System.Collections.Concurrent;

namespace Obmelor.Module.Power;

/// <summary>Stops the hub re-asking an agent it has just asked.</summary>
/// <remarks>
/// <para>
/// The window is <b>measured from when the ask was sent, not from when it was answered</b>: an
/// agent that never replied still only gets asked once per <see cref="DefaultInterval"/>.
/// </para>
/// <para>
/// A check-in arrives on every connect and reconnect, so the hub asks an agent at most once per
/// <see cref="DefaultInterval"/>.
/// </para>
/// <para>
/// <b>The window is shared.</b> This type is meant to be one instance for the whole host, so
/// every handler that asks checks the same memory.
/// </para>
/// </remarks>
public sealed class PowerStatusThrottle
{
    /// <summary>How often the hub will ask one agent, at most.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _interval;

    // Instance, not static: a static field is shared between a test host and the application
    // under test whenever both live in the same process.
    private readonly ConcurrentDictionary<Guid, DateTime> _asked = new();

    public PowerStatusThrottle() : this(DefaultInterval) { }

    public PowerStatusThrottle(TimeSpan interval) => _interval = interval;

    /// <summary>Whether this agent may be asked now, recording the time if so.</summary>
    /// <remarks>
    /// The check and the record are one operation: a caller that ignores the answer and sends
    /// anyway has still spent the agent's slot.
    /// </remarks>
    /// <param name="now">The caller's clock, so a test can hold it steady.</param>
    public bool TryEnter(Guid agentId, DateTime now)
    {
        // The loop ends only by returning; each retry rereads the current entry, so it settles
        // once no other caller changes this agent between the read and the write.
        while (true)
        {
            // Read, then add or update conditionally; a lost race goes round again.
            if (!_asked.TryGetValue(agentId, out var askedAt))
            {
                if (_asked.TryAdd(agentId, now))
                    return true;
                // Another caller added this agent first; the next pass compares against that
                // caller's time.
                continue;
            }

            // Exactly on the interval asks again.
            if (now - askedAt < _interval)
                return false;

            // Update only from the value read above, so two callers racing on one agent never
            // both ask it.
            if (_asked.TryUpdate(agentId, now, askedAt))
                return true;
        }
    }
}
