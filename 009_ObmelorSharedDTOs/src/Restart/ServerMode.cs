namespace Obmelor.Shared.Restart;

/// <summary>
/// What a policy does on a server operating system. The names are the ones the policy
/// table's CHECK allows.
/// </summary>
public enum ServerMode
{
    Enforce,
    NotifyOnly,
    Exclude,
}
