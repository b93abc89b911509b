namespace Obmelor.Module.Abstractions;

/// <summary>
/// Raised when an agent connects.
/// </summary>
public sealed record AgentConnectedEvent(Guid AgentId, string Hostname, DateTime OccurredAt) : IObmelorEvent;
