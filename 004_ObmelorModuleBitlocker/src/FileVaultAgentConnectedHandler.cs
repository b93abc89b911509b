using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Every agent that connects is asked for a pending FileVault escrow. The pending-
/// CorrelationId marks the request, so an agent that cannot answer it is not reported as a
/// failed rotation.
/// </summary>
public sealed class FileVaultAgentConnectedHandler(IModuleMessageSender sender, BitlockerHostnames hostnames) : IAgentEventHandler<AgentConnectedEvent>
{
    public Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        // Stores the hostname so later audit entries for this agent can name it.
        hostnames.Remember(e.AgentId, e.Hostname);
        // The pending- prefix lets the message handler ignore unsupported or handler errors that
        // answer this probe.
        return sender.SendToAgentAsync(e.AgentId,
            new ModuleMessage("filevault", "pending-request",
                "pending-" + Guid.NewGuid(), "{}"), ct);
    }
}
