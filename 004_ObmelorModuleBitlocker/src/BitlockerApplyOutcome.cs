namespace Obmelor.Module.Bitlocker;

/// <summary>What one evaluation of an agent did.</summary>
public enum BitlockerApplyOutcome
{
    /// <summary>The desired state went to the agent.</summary>
    Sent,
    /// <summary>Nothing to drive: no policy, or the override leaves the computer alone.</summary>
    NoAction,
    /// <summary>The operating-system volume cannot take BitLocker.</summary>
    NotCapable,
    /// <summary>The agent has not reported its volumes yet.</summary>
    NoInventory,
    AlreadyInSync,
    /// <summary>The same desired state was sent recently and is still unanswered.</summary>
    ApplyInFlight,
    Offline,
    /// <summary>The policy wants TPM+PIN and no PIN is stored.</summary>
    PinRequired,
    EnforcementDisabled,
    /// <summary>The licence does not grant the module.</summary>
    NotLicensed
}
