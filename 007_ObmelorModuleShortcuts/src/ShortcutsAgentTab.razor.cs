/*
 * Loads the agent's reported state and its item rows on every parameter set, after first reading
 * whether the user may manage and see full paths, and then subscribes for live updates. The
 * watcher's callback runs off the render context, so it reloads through InvokeAsync and then
 * re-renders. The subscription lives in _watch and is closed by DisposeAsync. _disposed lets a
 * parameter pass that is still awaiting close a subscription that opened after disposal began.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

// The agent detail tab for Shortcuts: what the agent last reported about the policy it holds and
// each item of it, with a button to ask the agent for its status now. It reloads whenever the
// agent watcher reports an update of this module for this agent. Paths are shown only to holders
// of shortcuts.fullpath.
public partial class ShortcutsAgentTab : ComponentBase, IAsyncDisposable
{
    private ShortcutAgentStateRecord? _state;
    private IReadOnlyList<ShortcutAgentRow> _rows = [];
    private bool _loaded;
    private bool _canManage;
    private bool _canFullPath;
    private bool _requesting;
    private IAsyncDisposable? _watch;
    /// <summary>
    /// The agent the current subscription was opened for, so a change of AgentId can be told apart
    /// from a plain re-render.
    /// </summary>
    private Guid _watchedAgentId;
    /// <summary>
    /// Set by DisposeAsync and read after the awaits in OnParametersSetAsync, which can still be
    /// running when disposal happens.
    /// </summary>
    private bool _disposed;

    [Parameter] public Guid AgentId { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ILogger<ShortcutsAgentTab> Logger { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IShortcutsAgentStateStore States { get; set; } = null!;
    [Inject] private IShortcutsAgentView View { get; set; } = null!;
    [Inject] private IShortcutsService Service { get; set; } = null!;
    [Inject] private IModuleToasts Toasts { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;

    protected override async Task OnParametersSetAsync()
    {
        // Cleared first so that, for a new AgentId, _loaded stays false until that agent's state
        // and rows have both been read.
        _loaded = false;
        _canManage = await ShortcutsAccess.CanManageAsync(Authorization, AuthState);
        _canFullPath = await ShortcutsAccess.CanFullPathAsync(Authorization, AuthState);
        await LoadAsync();
        await WatchAsync();
        // If DisposeAsync ran while WatchAsync was awaiting, it found _watch still null, so the
        // subscription just opened would otherwise never be closed.
        if (_disposed)
            await StopWatchingAsync();
    }

    private async Task LoadAsync()
    {
        // The two reads run one after the other with no token, and _loaded is set only once both
        // have finished.
        _state = await States.GetAsync(AgentId, CancellationToken.None);
        _rows = await View.GetRowsAsync(AgentId, CancellationToken.None);
        _loaded = true;
    }

    private async Task RequestStatusAsync()
    {
        // Stays true for the whole call; the finally clears it even when the request or a toast
        // throws.
        _requesting = true;
        try
        {
            var user = (await AuthState.GetAuthenticationStateAsync()).User.Identity?.Name ?? "unknown";
            // A false answer means the request was not sent, and the user gets an error toast
            // instead of the success toast.
            if (await Service.RequestStatusAsync(AgentId, user, CancellationToken.None))
            {
                Toasts.ShowSuccess(Localizer["Shortcuts.Tab.StatusRequested"]);
            }
            else
            {
                Toasts.ShowError(Localizer["Shortcuts.Tab.StatusNotSent"]);
            }
        }
        finally
        {
            _requesting = false;
        }
    }

    /// <summary>One subscription per agent; without a watcher the tab just does not refresh by itself.</summary>
    private async Task WatchAsync()
    {
        // This keeps the subscription only while it exists and matches the agent. After a failed
        // WatchAsync, _watch is null, so the next parameter pass tries again.
        if (_watch is not null && _watchedAgentId == AgentId)
        {
            return;
        }
        await StopWatchingAsync();
        // GetService returns null when no watcher is registered, and then the tab only refreshes
        // on a parameter change.
        var watcher = Services.GetService<IModuleAgentWatcher>();
        if (watcher is null)
        {
            return;
        }
        try
        {
            // The agent id is recorded before the await, so the check above compares against the
            // agent this attempt was for.
            _watchedAgentId = AgentId;
            _watch = await watcher.WatchAsync(AgentId, OnModuleUpdateAsync);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Shortcuts: live updates for this agent are unavailable");
        }
    }

    private async Task OnModuleUpdateAsync(ModuleAgentUpdate update)
    {
        // The callback can receive updates for other agents or modules. Only "shortcuts" (any
        // case) for the current AgentId triggers a reload.
        if (update.AgentId != AgentId || !string.Equals(update.ModuleId, "shortcuts", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        await InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    private async Task StopWatchingAsync()
    {
        // _watch is cleared before the await, so a second call, from DisposeAsync after a
        // parameter change, finds nothing and cannot dispose the same subscription twice.
        var watch = _watch;
        _watch = null;
        if (watch is not null)
        {
            try { await watch.DisposeAsync(); }
            catch (Exception ex) { Logger.LogDebug(ex, "Shortcuts: the live-update subscription did not close cleanly"); }
        }
    }

    public ValueTask DisposeAsync()
    {
        // Set before stopping so a parameter pass still in flight sees it.
        _disposed = true;
        return new(StopWatchingAsync());
    }

    /// <summary>
    /// In a custom format, "/" and ":" are replaced by the current culture's separators, so the
    /// shown text follows the server culture.
    /// </summary>
    private static string Time(DateTimeOffset at) => at.ToString("yyyy/MM/dd HH:mm:ss");
}
