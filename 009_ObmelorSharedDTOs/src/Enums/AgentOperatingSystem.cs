namespace Obmelor.Shared.Enums;

/// <summary>
/// Operating system family an agent reports.
/// </summary>
public enum AgentOperatingSystem
{
    Unknown,
    Windows,
    Linux,
    MacOs
}
