/*
 * Sends one agent a collect order after checking, in turn, the module licence, whether the host
 * knows the agent and whether its operating system is supported. Each failed check returns its own
 * outcome.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>Asks one agent to read its BIOS settings now; the answer comes back as <c>collect.result</c>.</summary>
public sealed class BiosSender : IBiosSender
{
    private readonly IModuleHost _host;
    private readonly IModuleMessageSender _messages;

    public BiosSender(IModuleHost host, IModuleMessageSender messages)
    {
        _host = host; _messages = messages;
    }

    public async Task<BiosSendOutcome> RequestCollectAsync(Guid agentId, CancellationToken ct = default)
    {
        if (_host.IsModuleBlocked("bios"))
            return BiosSendOutcome.NotLicensed;

        var agent = (await _host.GetAgentsAsync([agentId], ct)).FirstOrDefault();
        if (agent is null)
            return BiosSendOutcome.NotFound;
        if (!ModuleOsSupport.Supports(BiosModule.SupportedOs, ModuleOsSupport.Parse(agent.OperatingSystem)))
            return BiosSendOutcome.NotSupported;

        // Each request gets a fresh correlation id and an empty JSON object as its payload. A
        // false return from the sender is reported as NotConnected.
        return await _messages.SendToAgentAsync(agentId,
            new ModuleMessage("bios", BiosMessages.Collect, Guid.NewGuid().ToString("N"), "{}"), ct)
            ? BiosSendOutcome.Sent
            : BiosSendOutcome.NotConnected;
    }
}
