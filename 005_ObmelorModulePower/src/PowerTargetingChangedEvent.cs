using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Power;

/// <summary>The power targeting has changed; <see cref="AgentId"/> is null for a fleet-wide change.</summary>
public sealed record PowerTargetingChangedEvent(DateTime OccurredAt, Guid? AgentId) : IObmelorEvent;
