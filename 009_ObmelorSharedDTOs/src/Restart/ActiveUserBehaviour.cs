namespace Obmelor.Shared.Restart;

/// <summary>
/// What the agent does when a user is signed in at restart time. Countdown is the default
/// (0), as in the policy table; the names are the ones its CHECK allows.
/// </summary>
public enum ActiveUserBehaviour
{
    Countdown = 0,
    WaitForNoUser,
    Ignore,
}
