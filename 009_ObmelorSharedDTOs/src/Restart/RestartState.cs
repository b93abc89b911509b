namespace Obmelor.Shared.Restart;

/// <summary>
/// Where an agent stands with its pending restart. Stored, filtered and localized by name
/// (<c>Restart.State.{name}</c>), so renaming a member changes the stored and the wire text.
/// </summary>
public enum RestartState
{
    /// <summary>No state reported yet: the placeholder row an ack or an unlock creates.</summary>
    Unknown = 0,
    Idle,
    NoPending,
    Pending,
    Scheduled,
    NeedsApproval,
    Prompting,
    Held,
    Deferred,
    Allowed,
    Due,
    Overdue,
    AutoRestart,
    Enforcing,
    Stuck,
    Failed,
    NeedsAttention,
    Restarted,
    Completed,
    /// <summary>No policy, or its lease ran out: the agent only reports.</summary>
    NotManaged,
}
