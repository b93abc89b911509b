using System.Text.Json;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Audit plumbing shared by the BitLocker and FileVault modules.
/// </summary>
internal static class BitlockerAudit
{
    /// <summary>
    /// The agent's hostname from the host's directory, else the one remembered on connect (or the id).
    /// A failed lookup only logs.
    /// </summary>
    public static async Task<string> HostnameAsync(IModuleHost host, BitlockerHostnames names, ILogger logger,
        Guid agentId, CancellationToken ct)
    {
        try
        {
            string? name = (await host.GetAgentsAsync(new[] { agentId }, ct)).FirstOrDefault()?.Hostname;
            if (!string.IsNullOrWhiteSpace(name))
                return BitlockerMessageHandler.Sanitize(name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Agent {AgentId}: hostname lookup failed ({Error})", agentId, ex.GetType().Name);
        }
        return names.For(agentId);
    }

    /// <summary>Writes the event; a failure is logged and swallowed, and a host without an audit provider skips it.</summary>
    public static async Task WriteAsync(IAuditProvider? audit, ILogger logger, AuditEvent e, CancellationToken ct)
    {
        if (audit is not null)
            await TryWriteAsync(audit, logger, e, ct);
    }

    /// <summary>
    /// Writes the event; false when it was not written (no provider, or the write failed).
    /// Cancellation propagates.
    /// </summary>
    public static async Task<bool> TryWriteAsync(IAuditProvider? audit, ILogger logger, AuditEvent e, CancellationToken ct)
    {
        if (audit is null)
        {
            logger.LogError("The {EventType} audit event could not be written: no audit provider", e.EventType);
            return false;
        }
        try
        {
            await audit.LogAsync(e, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError("The {EventType} audit event could not be written ({Error})", e.EventType, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Turns control characters into spaces, trims and clamps the length.</summary>
    public static string OneLine(string text, int max)
    {
        string flat = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return flat.Length <= max ? flat : flat[..max];
    }

    /// <summary>The metadata JSON of a recovery-key event.</summary>
    public static string Metadata(string mountPoint, string protectorId, string reason)
        => JsonSerializer.Serialize(new { mountPoint, protectorId, reason });
}
