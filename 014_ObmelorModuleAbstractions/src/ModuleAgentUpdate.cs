namespace Obmelor.Module.Abstractions;

/// <summary>
/// A module's data changed for an agent; <see cref="Guid.Empty"/> for a module-wide change.
/// </summary>
public sealed record ModuleAgentUpdate(Guid AgentId, string ModuleId);
