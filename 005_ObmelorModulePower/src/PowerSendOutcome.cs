using System.Text.Json.Serialization;

namespace Obmelor.Module.Power;

/// <summary>What a send did, or why it did not. A disagreement is a first-class outcome, not an exception.</summary>
[JsonConverter(typeof(PowerEnumName<PowerSendOutcome>))]
public enum PowerSendOutcome
{
    /// <summary>
    /// The message went to a connected agent.
    /// </summary>
    Sent,
    /// <summary>The <c>power</c> feature is not licensed on this server.</summary>
    NotLicensed,
    /// <summary>Enforcement is switched off.</summary>
    EnforcementOff,
    /// <summary>The host has no effective policy — unmanaged, never a failure.</summary>
    NotManaged,
    /// <summary>The host has a policy but nothing resolved to managed measures — Nothing managed.</summary>
    NothingManaged,
    /// <summary>The host is not connected; nothing was sent.</summary>
    NotConnected,
    /// <summary>Auto-converge is switched off; the change was not pushed to already-connected hosts.</summary>
    AutoConvergeOff,
    /// <summary>The agent is connected and already holds every effective value; no round trip was needed.</summary>
    AlreadyInSync,
    /// <summary>
    /// The effective policy matches what was last sent, so nothing new was pushed.
    /// </summary>
    Unchanged,
    /// <summary>A message is already in flight; another send would clobber the pending state.</summary>
    ApplyInFlight,
}
