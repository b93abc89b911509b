using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Files the agent's "state" reports (after it applies a set, and in answer to "status") into the
/// agent state store and tells the open agent tabs.
/// </summary>
public sealed class ShortcutsInboundHandler(IShortcutsAgentStateStore store, ILogger<ShortcutsInboundHandler> logger,
    IModuleAgentNotifier? notifier = null)
    : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        if (!string.Equals(e.Message.ModuleId, "shortcuts", StringComparison.OrdinalIgnoreCase) || e.Message.Type != "state")
        {
            return;
        }
        ShortcutsStateReport? report;
        try
        {
            report = JsonSerializer.Deserialize<ShortcutsStateReport>(e.Message.JsonPayload, ShortcutsWire.Json);
        }
        catch (JsonException)
        {
            report = null;
        }
        if (report is null)
        {
            logger.LogWarning("Shortcuts: a malformed state report was ignored");
            return;
        }
        // The server's clock stamps the report, so every row compares on one clock.
        await store.SaveAsync(e.AgentId, report, DateTimeOffset.Now, ct);
        if (notifier is not null)
        {
            try
            {
                await notifier.NotifyAsync(e.AgentId, "shortcuts", ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Shortcuts: the open agent tabs could not be told the state landed");
            }
        }
    }
}
