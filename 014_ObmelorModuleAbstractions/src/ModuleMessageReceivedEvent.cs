namespace Obmelor.Module.Abstractions;

/// <summary>
/// Raised for every module message an agent sends.
/// </summary>
public sealed record ModuleMessageReceivedEvent(Guid AgentId, ModuleMessage Message, DateTime OccurredAt) : IObmelorEvent;
