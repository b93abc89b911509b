using Obmelor.Module.Abstractions;
using System.Collections.Concurrent;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Runs on EVERY agent connect: remembers the friendly hostname for log lines and
/// asks the agent for its current volumes so the grid has data without the admin
/// pressing Refresh first.
/// </summary>
public sealed class BitlockerAgentConnectedHandler : IAgentEventHandler<AgentConnectedEvent>
{
    private readonly IModuleMessageSender _sender;
    private readonly BitlockerHostnames _hostnames;

    public BitlockerAgentConnectedHandler(IModuleMessageSender sender, BitlockerHostnames hostnames)
    {
        _sender = sender;
        _hostnames = hostnames;
    }

    public Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        // Stored before the request goes out, so log lines about the reply can already name this
        // host.
        _hostnames.Remember(e.AgentId, e.Hostname);
        // Asks on every connect, reconnects included, so the stored status is refreshed each time
        // an agent comes back.
        return BitlockerService.RequestStatusAsync(_sender, e.AgentId, ct);
    }
}

/// <summary>AgentId to friendly hostname for THIS process.</summary>
public sealed class BitlockerHostnames
{
    private readonly ConcurrentDictionary<Guid, string> _names = new();

    /// <summary>
    /// Last write wins: a renamed machine shows its new hostname from its next connect on.
    /// </summary>
    public void Remember(Guid agentId, string hostname) => _names[agentId] = hostname;

    /// <summary>Falls back to the raw id so a log line about an agent whose connect event
    /// was missed still says WHICH agent.</summary>
    public string For(Guid agentId) => BitlockerMessageHandler.Sanitize(
        _names.GetValueOrDefault(agentId) ?? agentId.ToString());
}
