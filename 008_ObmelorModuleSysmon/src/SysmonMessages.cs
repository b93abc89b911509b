using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Sysmon;

public static class SysmonMessages
{
    /// <summary>
    /// Tells the open agent views to re-read, best effort. The notifier is optional.
    /// </summary>
    public static async Task NotifyAsync(
        IModuleAgentNotifier? notifier, ILogger logger, Guid agentId, CancellationToken ct)
    {
        if (notifier is null) return;
        try
        {
            await notifier.NotifyAsync(agentId, "sysmon", ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Sysmon: the open agent views could not be told the report landed");
        }
    }
}
