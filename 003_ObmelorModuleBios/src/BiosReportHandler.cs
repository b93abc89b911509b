using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// Stores an agent's <c>collect.result</c>: its settings, the model's catalog and its state, then
/// settles any remediation waiting on a restart and tells the open BIOS screens. It subscribes to
/// <see cref="ModuleMessageReceivedEvent"/> and acts only on this module's reports.
/// </summary>
public sealed class BiosReportHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
{
    private readonly IBiosStore _store;
    private readonly IBiosRemediationStore _remediations;
    private readonly ILogger<BiosReportHandler> _logger;
    private readonly IModuleAgentNotifier? _notifier;

    public BiosReportHandler(IBiosStore store, IBiosRemediationStore remediations,
        ILogger<BiosReportHandler> logger, IModuleAgentNotifier? notifier = null)
    {
        _store = store; _remediations = remediations; _logger = logger; _notifier = notifier;
    }

    public async Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct)
    {
        if (!string.Equals(e.Message.ModuleId, "bios", StringComparison.OrdinalIgnoreCase))
            return;

        // Both "bios.collect.result" and "collect.result" are accepted, as for apply.result.
        var type = e.Message.Type ?? "";
        if (type.StartsWith("bios.", StringComparison.OrdinalIgnoreCase)) type = type[5..];
        if (!string.Equals(type, BiosMessages.CollectResult, StringComparison.Ordinal)) return;

        // A report that is absent or not readable is dropped: the agent's last stored state stands.
        var report = BiosWire.Parse(e.Message.JsonPayload);
        if (report is null)
        {
            _logger.LogWarning("Agent {AgentId}: malformed BIOS collect.result ignored", e.AgentId);
            return;
        }

        await _store.SaveAsync(e.AgentId, report, e.OccurredAt, ct);
        await _remediations.VerifyAsync(e.AgentId, report.Settings, ct);
        if (_notifier is not null)
            await _notifier.NotifyAsync(e.AgentId, "bios", ct);
    }

    /// <summary>
    /// Agent-supplied text headed for logs, audit rows and the store: capped at 200 characters,
    /// control characters turned into spaces, so an agent cannot forge log lines. Null gives "".
    /// </summary>
    public static string Sanitize(string? text) =>
        text is null ? "" : new([.. text.Take(200).Select(c => char.IsControl(c) ? ' ' : c)]);
}
