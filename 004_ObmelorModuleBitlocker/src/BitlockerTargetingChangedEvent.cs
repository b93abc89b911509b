using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>The BitLocker targeting has changed; <see cref="AgentId"/> is null for a fleet-wide change.</summary>
public sealed record BitlockerTargetingChangedEvent(DateTime OccurredAt, Guid? AgentId) : IObmelorEvent;
