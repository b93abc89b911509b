namespace Obmelor.Module.Abstractions;

/// <summary>
/// Sends module messages to agents.
/// </summary>
public interface IModuleMessageSender
{
    /// <summary>Sends the message; false when it was not delivered (the agent is not connected).</summary>
    Task<bool> SendToAgentAsync(Guid agentId, ModuleMessage message, CancellationToken ct = default);
}
