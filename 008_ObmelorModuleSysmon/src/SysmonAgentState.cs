namespace Obmelor.Module.Sysmon;

/// <summary>Where an agent stands against the configuration expected for it.</summary>
public enum SysmonAgentState
{
    InSync,
    Drift,
    NoConfig,
    NotInstalled,
    Unknown,
    Unsupported,
    Error,
    NotManaged,
}
