using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

using JsonException = System.Text.Json.JsonException;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Obmelor.Module.Power;

/// <summary>
/// The prefix match every power handler uses to pick its message; a foreign ModuleId is never claimed, and the
/// module-qualified name is folded back so a handler compares the bare type.
/// </summary>
internal static class PowerIngest
{
    private const string TypePrefix = "power.";

    public static bool Is(ModuleMessageReceivedEvent e, string type) =>
        string.Equals(e.Message.ModuleId, "power", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Bare(e.Message.Type), type, StringComparison.Ordinal);

    /// <summary>
    /// A type without the prefix passes through unchanged and a null type becomes empty, so it
    /// never matches a handler's name. For example "power.status.result" and "Power.status.result"
    /// both fold to "status.result".
    /// </summary>
    private static string Bare(string? type) =>
        type is not null && type.StartsWith(TypePrefix, StringComparison.OrdinalIgnoreCase)
            ? type[TypePrefix.Length..]
            : type ?? "";

    /// <summary>Null when the payload is missing or is not valid JSON.</summary>
    public static T? Parse<T>(string? json) where T : class
    {
        // Only a JSON syntax or shape error is swallowed; any other exception from deserialization
        // still propagates to the caller.
        try
        {
            return json is null ? null : JsonSerializer.Deserialize<T>(json, PowerWire.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The agent's error text, sanitized and capped; null when nothing is left.
    /// </summary>
    private const int MaxErrorLength = 500;

    public static string? Clean(string? text)
    {
        var s = PowerController.Sanitize(text);
        // Sanitizing comes before the length check, so text that is only stripped characters
        // yields null rather than an empty error. A 600-character message keeps its first 500.
        return s.Length == 0 ? null : s.Length > MaxErrorLength ? s[..MaxErrorLength] : s;
    }

    /// <summary>
    /// One reported value off a wire setting. Null for a key this build does not know. A machine without a
    /// battery has no DC side, whatever the wire said.
    /// </summary>
    public static PowerReportedValue? Value(string key, int? ac, int? dc, PowerReportedOutcome outcome, bool hasBattery, DateTime at) =>
        PowerCatalog.ByKey(key) is null
            ? null
            : new PowerReportedValue(key, ac, hasBattery ? dc : null, outcome, at);

    /// <summary>The agent's hostname, falling back to the id when the lookup fails or yields nothing.</summary>
    public static async Task<string> HostnameAsync(IModuleHost host, Guid agentId, CancellationToken ct)
    {
        try
        {
            // An empty or fully sanitized hostname counts as missing, so logs and audit rows
            // always carry a non-empty name.
            return PowerController.Sanitize((await host.GetAgentsAsync([agentId], ct)).FirstOrDefault()?.Hostname) is { Length: > 0 } h
                ? h
                : agentId.ToString();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that shutdown is not turned into a fallback hostname.
            throw;
        }
        catch (Exception)
        {
            // Any other lookup failure must not stop the report from being stored, so the id
            // stands in for the name.
            return agentId.ToString();
        }
    }

    /// <summary>
    /// Tells the open agent tabs to re-read, best effort. The notifier is optional.
    /// </summary>
    public static async Task NotifyAsync(
        IModuleAgentNotifier? notifier, ILogger logger, Guid agentId, CancellationToken ct)
    {
        if (notifier is null) return;
        try
        {
            await notifier.NotifyAsync(agentId, "power", ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates here; only notifier failures are downgraded to a
            // warning.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Power: the open agent tabs could not be told the report landed");
        }
    }

    /// <summary>Writes the audit row, best effort — a failed audit is logged, not thrown.</summary>
    public static async Task AuditAsync(IAuditProvider audit, ILogger logger, AuditEvent row, CancellationToken ct)
    {
        try
        {
            await audit.LogAsync(row, ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled audit write aborts the handler instead of being logged as a failed
            // audit.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Power: the {EventType} audit row could not be written", row.EventType);
        }
    }
}
