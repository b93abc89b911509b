using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>One agent's standing in the Bios module, or why it has none.</summary>
public sealed record BiosAgentView(Guid AgentId, string Hostname, BiosAgentStatus Status,
    string? Reason, BiosAgentState? State);

public static class BiosAgentViews
{
    public const string WindowsOnlyReason = "BIOS settings are collected on Windows agents only.";

    /// <summary>Null when the host does not know the agent.</summary>
    public static async Task<BiosAgentView?> GetAsync(IModuleHost host, IBiosStore store, Guid agentId,
        CancellationToken ct = default)
    {
        // Only the first agent the host returns for this id is used; none means the agent is
        // unknown.
        var agent = (await host.GetAgentsAsync([agentId], ct)).FirstOrDefault();
        if (agent is null)
        {
            return null;
        }

        // A non-Windows agent is reported unsupported without reading the store, even if state was
        // stored for it earlier.
        if (!ModuleOsSupport.Supports(BiosModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem)))
        {
            return new BiosAgentView(agentId, agent.Hostname, BiosAgentStatus.NotSupported,
                WindowsOnlyReason, null);
        }

        var state = await store.GetAgentAsync(agentId, ct);
        // Any report status other than Supported or NotSupported, including a status added later,
        // shows as an error.
        return state is null
            ? new BiosAgentView(agentId, agent.Hostname, BiosAgentStatus.NeverReported, null, null)
            : new BiosAgentView(agentId, agent.Hostname,
                state.Status switch
                {
                    BiosReportStatus.Supported => BiosAgentStatus.Supported,
                    BiosReportStatus.NotSupported => BiosAgentStatus.NotSupported,
                    _ => BiosAgentStatus.Error,
                },
                state.Reason, state);
    }
}
