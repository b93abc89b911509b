using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Services;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

// The agent detail tab for Restart: it shows the state the agent last reported
// (policy, lease, pending episode, last boot, next action and schedule, reasons)
// and the newest saved events, and reloads whenever the agent watcher reports
// an update of this module for this agent.
public partial class RestartAgentTab : ComponentBase, IAsyncDisposable
{
    // How many of the newest events the card lists.
    private const int ShownEvents = 20;

    private RestartAgentStateRecord? _state;
    private IReadOnlyList<RestartAgentEvent> _events = System.Array.Empty<RestartAgentEvent>();
    private bool _loaded;

    private IAsyncDisposable? _watch;
    private Guid _watchedAgentId;
    private bool _watching;
    private bool _disposed;

    [Parameter] public Guid AgentId { get; set; }

    [Inject] private IServiceProvider? Services { get; set; }
    [Inject] private ILogger<RestartAgentTab>? Logger { get; set; }
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IRestartAgentStateStore States { get; set; } = null!;

    protected override async Task OnParametersSetAsync()
    {
        // Show the loading text again while another agent's data is read, so the previous agent's
        // values are never shown under the new id.
        _loaded = false;
        await LoadAsync();
        await WatchAsync();
        // The tab may have been disposed while the load or the subscribe was awaiting.
        if (_disposed)
            await StopWatchingAsync();
    }

    private async Task LoadAsync()
    {
        _state = await States.GetAsync(AgentId);
        // Events are only read once the agent has reported a state; without one the card shows
        // "never reported" and no events.
        _events = _state is null ? System.Array.Empty<RestartAgentEvent>()
            : await States.GetEventsAsync(AgentId, ShownEvents);
        _loaded = true;
    }

    private async Task WatchAsync()
    {
        // One subscription per agent this tab is on. A missing watcher or a
        // failed subscription just means the tab does not refresh by itself.
        if (_watching && _watchedAgentId == AgentId) return;
        await StopWatchingAsync();

        var watcher = Services?.GetService<IModuleAgentWatcher>();
        if (watcher is null) return;

        // Set before the await so that a second parameter pass arriving mid-subscribe returns
        // early instead of subscribing twice.
        _watching = true;
        _watchedAgentId = AgentId;
        try
        {
            _watch = await watcher.WatchAsync(AgentId, OnModuleUpdateAsync);
        }
        catch (Exception ex)
        {
            // Cleared so the next parameter pass tries to subscribe again.
            _watching = false;
            Logger?.LogWarning(ex, "Restart: live updates for this agent are unavailable - the tab will not refresh by itself");
        }
    }

    private async Task OnModuleUpdateAsync(ModuleAgentUpdate update)
    {
        // The watcher callback gets updates for any agent and module, so only this tab's agent and
        // the "restart" module trigger a reload.
        if (update.AgentId != AgentId ||
            !string.Equals(update.ModuleId, "restart", System.StringComparison.OrdinalIgnoreCase))
            return;

        // The update can arrive outside the renderer's context, so the reload and the re-render
        // are marshalled through InvokeAsync.
        await InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    private async Task StopWatchingAsync()
    {
        // The field is cleared before disposing, so a repeated stop or dispose does not close the
        // same subscription twice.
        var watch = _watch;
        _watch = null;
        _watching = false;
        if (watch is not null)
        {
            try { await watch.DisposeAsync(); }
            catch (Exception ex) { Logger?.LogDebug(ex, "Restart: the live-update subscription did not close cleanly"); }
        }
    }

    public ValueTask DisposeAsync()
    {
        _disposed = true;
        return new(StopWatchingAsync());
    }

    // -- Rendering helpers -------------------------------------------------------

    private static string Time(DateTimeOffset at) => at.ToString("yyyy/MM/dd HH:mm:ss");

    private string Span(TimeSpan span)
    {
        // A negative span, a time later than now, shows "-".
        if (span < TimeSpan.Zero) return "-";
        // Whole units are truncated: 1 day 5 h 40 m gives (1, 5), and 3 h 20 m gives (3, 20).
        return span.TotalDays >= 1
            ? Localizer.Get("Restart.Tab.DaysHours", (int)span.TotalDays, span.Hours)
            : Localizer.Get("Restart.Tab.HoursMinutes", (int)span.TotalHours, span.Minutes);
    }

    private static string ChipClass(RestartState state) => state switch
    {
        RestartState.AutoRestart or RestartState.Overdue => "restart-agent-chip-crit",
        RestartState.Allowed => "restart-agent-chip-warn",
        RestartState.NoPending or RestartState.Completed => "restart-agent-chip-ok",
        _ => "restart-agent-chip-normal",
    };

    // What the lease says: the held flag is three-valued.
    private static string HeldKind(RestartAgentStateRecord s) =>
        s.AckReceived
            ? s.Held == true ? "Ours" : s.HeldByAnotherServer ? "Other" : "None"
            : "NotReceived";

    private string HeldText(RestartAgentStateRecord s) =>
        HeldKind(s) switch
        {
            "Ours" => Localizer.Get("Restart.Tab.Held.Ours", s.HeldBy ?? "-"),
            "Other" => Localizer.Get("Restart.Tab.Held.Other", s.HeldBy),
            var other => Localizer[$"Restart.Tab.Held.{other}"],
        };

    private static string NotManagedKey(string? detail) =>
        detail is "LeaseExpired" or "Disabled" or "EnforcementOff"
            ? $"Restart.Tab.NotManagedDetail.{detail}"
            : "Restart.Tab.NotManagedDetail.NoPolicy";

    private string EventText(RestartAgentEvent e)
    {
        // Here the detail holds a timestamp; if it does not parse, the raw text is shown.
        if (e.Event == "ScheduledMissed")
            return Localizer.Get("Restart.Tab.MissedEvent",
                System.DateTimeOffset.TryParse(e.Detail, out var at) ? Time(at) : e.Detail ?? "-");

        var state = System.Enum.TryParse<RestartState>(e.Event, out var parsed)
            ? Localizer[$"Restart.State.{parsed}"]
            : e.Event;
        // Any other detail is a comma list of reasons: "A, B" gives two localized reasons, and an
        // empty detail gives just the state.
        var reasons = (e.Detail ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(r => Localizer[$"Inventory.RestartReason.{r.Trim()}"])
            .ToList();
        return reasons.Count == 0 ? state : $"{state}: {string.Join(", ", reasons)}";
    }
}
