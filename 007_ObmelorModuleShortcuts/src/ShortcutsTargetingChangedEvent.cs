/*
 * Event record pairing an occurrence time with an optional, nullable agent identifier.
 */
namespace Obmelor.Module.Shortcuts;

public sealed record ShortcutsTargetingChangedEvent(
    DateTime OccurredAt,
    Guid? AgentId) : Obmelor.Module.Abstractions.IObmelorEvent;
