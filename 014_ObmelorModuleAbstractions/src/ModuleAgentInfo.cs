namespace Obmelor.Module.Abstractions;

/// <summary>
/// An agent as the host's directory knows it.
/// </summary>
/// <param name="OperatingSystem">Operating-system text the agent reported, e.g. "Windows".</param>
public sealed record ModuleAgentInfo(Guid AgentId, string Hostname, string OperatingSystem, bool IsOnline);
