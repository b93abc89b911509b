using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Power;

/// <summary>
/// The agent-page tab: the agent's effective policy, its drift against what it
/// last reported, and the two single-agent actions - push the policy and ask for
/// a fresh report. Read-mostly, and useful even where nothing can be changed:
/// it shows what would apply and what actually did.
/// </summary>
public class PowerAgentTab : ComponentBase, IAsyncDisposable
{
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private ILogger<PowerAgentTab> Logger { get; set; } = default!;

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService Authorization { get; set; } = default!;
    [Inject] private Obmelor.Server.Services.ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IModuleToasts Toasts { get; set; } = default!;

    [Inject] private IPowerSender Sender { get; set; } = default!;
    [Inject] private IPowerReportedStateStore Reported { get; set; } = default!;
    [Inject] private IPowerSettingsStore Settings { get; set; } = default!;
    [Inject] private IPowerPolicyResolver Resolver { get; set; } = default!;

    [Parameter] public Guid AgentId { get; set; }

    /// <summary>
    /// Who is acting, for the audit trail. Falls back to a placeholder rather
    /// than refusing: an audited action with <c>unknown</c> recorded is still
    /// an audited action.
    /// </summary>
    private string _username = "unknown";

    private PowerEffectivePolicy? _effective;
    private PowerReportedState? _reported;
    private bool _enforcement;
    private bool _loaded;
    private bool _canManage;
    private bool _applying;
    private bool _refreshing;

    /// <summary>
    /// What the policy wants versus what the machine reported,
    /// placed on separate lines so neither is mistaken for the other.
    /// </summary>
    private readonly record struct PowerCell(string Desired, string? Actual);

    private IAsyncDisposable? _watch;
    private Guid _watchedAgentId;
    private bool _watching;
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content-card tac-card power-agent-tab");
        builder.AddAttribute(2, "data-testid", "power-agent-tab");
        // Reported even before loading finishes, as "false", so tests can read it at any point.
        builder.AddAttribute(3, "data-managed", _effective?.IsManaged ?? false ? "true" : "false");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-header tac-card-head");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-title tac-card-title");
        builder.AddContent(8, Localizer["Power.Tab.Title"]);
        builder.CloseElement();

        if (_canManage)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "tac-card-actions");

            builder.OpenComponent<ActionButton>(11);
            builder.AddComponentParameter(12, "Type", ActionButtonType.Apply);
            builder.AddComponentParameter(13, "Size", "icon");
            builder.AddComponentParameter(14, "data-testid", "power-agent-apply");
            builder.AddComponentParameter(15, "IsLoading", _applying);
            // Pushing is offered only when enforcement is on; refresh has no such gate because it
            // asks for a report and changes nothing on the machine.
            builder.AddComponentParameter(16, "Disabled", !_enforcement);
            builder.AddComponentParameter(17, "Tooltip", Localizer["Power.AgentTab.ApplyTooltip"]);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, ApplyAsync));
            builder.CloseComponent();

            builder.OpenComponent<ActionButton>(19);
            builder.AddComponentParameter(20, "Type", ActionButtonType.Refresh);
            builder.AddComponentParameter(21, "Size", "icon");
            builder.AddComponentParameter(22, "data-testid", "power-agent-refresh");
            builder.AddComponentParameter(23, "IsLoading", _refreshing);
            builder.AddComponentParameter(24, "Tooltip", Localizer["Power.AgentTab.RefreshTooltip"]);
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create(this, RefreshAsync));
            builder.CloseComponent();

            builder.CloseElement();
        }
        builder.CloseElement();

        if (!_loaded)
        {
            builder.OpenElement(26, "p");
            builder.AddContent(27, Localizer["Common.Loading"]);
            builder.CloseElement();
        }
        else if (_effective?.Policy is not { } policy)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "power-agent-muted");
            builder.AddAttribute(30, "data-testid", "power-agent-unmanaged");
            builder.AddContent(31, Localizer["Power.AgentTab.Unmanaged"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenRegion(32);
            RenderPolicy(builder, policy);
            builder.CloseRegion();
        }

        // Checked only after loading, so the "never reported" line does not flash while the report
        // is still being fetched.
        if (_loaded && _reported is null)
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "power-agent-muted");
            builder.AddAttribute(35, "data-testid", "power-agent-never-reported");
            builder.AddContent(36, Localizer["Power.AgentTab.NeverReported"]);
            builder.CloseElement();
        }
        else if (_reported is { } reported)
        {
            if (reported.Error is { } error)
            {
                builder.OpenElement(37, "p");
                builder.AddAttribute(38, "class", "power-agent-report-error");
                builder.AddAttribute(39, "data-testid", "power-agent-report-error");
                builder.AddContent(40, Localizer.Get("Power.AgentTab.ReportError", error));
                builder.CloseElement();
            }

            if (!reported.HasBattery)
            {
                builder.OpenElement(41, "p");
                builder.AddAttribute(42, "class", "power-agent-muted");
                builder.AddAttribute(43, "data-testid", "power-agent-no-battery");
                builder.AddContent(44, Localizer["Power.AgentTab.NoBattery"]);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The policy summary and, when it manages anything, the per-setting table.
    /// </summary>
    private void RenderPolicy(RenderTreeBuilder builder, PowerPolicy policy)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "info-grid tac-infogrid");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "info-item full-width tac-info-item tac-info-item-wide");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "info-label tac-info-label");
        builder.AddContent(6, Localizer["Power.AgentTab.EffectivePolicy"]);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "info-value tac-info-value");
        builder.AddAttribute(9, "data-testid", "power-agent-policy");
        builder.AddContent(10, policy.Name);
        builder.CloseElement();

        if (_effective?.MatchedAssignment is { } via)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "power-agent-muted");
            builder.AddAttribute(13, "data-testid", "power-agent-source");
            builder.AddContent(14, SourceLine(via));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_reported is { } reported)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "info-item tac-info-item");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "info-label tac-info-label");
            builder.AddContent(19, Localizer["Power.AgentTab.ActiveScheme"]);
            builder.CloseElement();
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "info-value tac-info-value");
            builder.AddAttribute(22, "data-testid", "power-agent-scheme");
            // A reported name wins; a scheme id without a name reads as unknown, and no scheme at
            // all reads as unmanaged.
            builder.AddContent(23, reported.ActiveSchemeName
                ?? (reported.ActiveScheme.HasValue
                    ? Localizer["Power.AgentTab.UnknownScheme"]
                    : Localizer["Power.Value.Unmanaged"]));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "info-item tac-info-item");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "info-label tac-info-label");
            builder.AddContent(28, Localizer["Power.AgentTab.LastReported"]);
            builder.CloseElement();
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "info-value tac-info-value");
            builder.AddAttribute(31, "data-testid", "power-agent-reported-at");
            builder.AddContent(32, reported.ReportedAt.ToString("yyyy/MM/dd HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Shown only to those who could act, to explain why the apply button is disabled.
        if (_canManage && !_enforcement)
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "power-agent-muted");
            builder.AddAttribute(35, "data-testid", "power-agent-plan-only");
            builder.AddContent(36, Localizer["Power.Settings.PlanOnly"]);
            builder.CloseElement();
        }

        var rows = Managed(policy);
        if (rows.Count == 0)
        {
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "power-agent-muted");
            builder.AddAttribute(39, "data-testid", "power-agent-none-managed");
            builder.AddContent(40, Localizer["Power.Settings.Policies.NoneManaged"]);
            builder.CloseElement();
            // Returns before the table is opened, so the table and its header appear only when at
            // least one managed row exists.
            return;
        }

        builder.OpenElement(41, "table");
        builder.AddAttribute(42, "class", "data-table power-agent-settings");

        builder.OpenElement(43, "thead");
        builder.OpenElement(44, "tr");
        builder.OpenElement(45, "th");
        builder.AddContent(46, Localizer["Power.Settings.Column.Setting"]);
        builder.CloseElement();
        builder.OpenElement(47, "th");
        builder.AddContent(48, Localizer["Power.Settings.Column.OnBattery"]);
        builder.CloseElement();
        builder.OpenElement(49, "th");
        builder.AddContent(50, Localizer["Power.Settings.Column.PluggedIn"]);
        builder.CloseElement();
        builder.OpenElement(51, "th");
        builder.AddContent(52, Localizer["Power.AgentTab.Column.State"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "tbody");
        foreach (var (setting, value) in rows)
        {
            var read = Read(setting.Key);
            var state = State(setting.Key, value);
            var problem = ProblemClass(state);

            // The battery side only counts as reported where the machine has one.
            var dc = Cell(setting, value.Dc, read?.ActualDc, read is not null && (_reported?.HasBattery ?? false));
            // The plugged-in side is treated as reported whenever the machine sent a value for
            // this setting, whatever its battery state.
            var ac = Cell(setting, value.Ac, read?.ActualAc, read is not null);

            builder.OpenElement(54, "tr");
            builder.AddAttribute(55, "data-testid", "power-agent-setting");
            builder.AddAttribute(56, "data-setting", setting.Key);

            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "data-testid", "power-agent-setting-name");
            builder.AddContent(59, Name(setting));
            builder.CloseElement();

            builder.OpenElement(60, "td");
            builder.OpenRegion(61);
            RenderCell(builder, dc, "dc", problem);
            builder.CloseRegion();
            builder.CloseElement();

            builder.OpenElement(62, "td");
            builder.OpenRegion(63);
            RenderCell(builder, ac, "ac", problem);
            builder.CloseRegion();
            builder.CloseElement();

            builder.OpenElement(64, "td");
            builder.AddAttribute(65, "class", StateClass(state));
            builder.AddAttribute(66, "data-testid", "power-agent-drift");
            builder.AddAttribute(67, "data-state", state.ToString());
            // The drift key is built from the enum name, so each PowerDriftState value needs a
            // Power.Drift entry.
            builder.AddContent(68, Localizer[$"Power.Drift.{state}"]);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One cell's content: the reported value over the policy's, each labelled,
    /// or just the policy's value when there is nothing different to show.
    /// </summary>
    private void RenderCell(RenderTreeBuilder builder, PowerCell cell, string side, string? problemClass)
    {
        // A null Actual means either no report for this side or a value that matches, and in both
        // cases a single unlabelled line is enough.
        if (cell.Actual is { } actual)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "power-agent-cell-line");
            builder.OpenElement(2, "span");
            // problemClass may be null, which leaves a trailing space in the class list and no
            // problem styling.
            builder.AddAttribute(3, "class", "power-agent-actual " + problemClass);
            builder.AddAttribute(4, "data-testid", "power-agent-reported");
            builder.AddAttribute(5, "data-side", side);
            builder.AddAttribute(6, "aria-label", Localizer.Get("Power.AgentTab.ReportedValueAria", actual));
            builder.AddContent(7, actual);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "power-agent-cell-label");
            builder.AddContent(10, Localizer["Power.AgentTab.FromMachine"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "power-agent-cell-line");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "data-testid", "power-agent-value");
            builder.AddContent(15, cell.Desired);
            builder.CloseElement();
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "power-agent-cell-label");
            builder.AddContent(18, Localizer["Power.AgentTab.FromPolicy"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "data-testid", "power-agent-value");
            builder.AddContent(21, cell.Desired);
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        _username = state.User.Identity?.Name ?? "unknown";
        _canManage = await PowerAccess.CanManageAsync(Authorization, AuthState);
    }

    protected override async Task OnParametersSetAsync()
    {
        // Re-read on every activation rather than once at init: an agent-detail
        // page can be reused across agents.
        _loaded = false;
        await LoadAsync();
        await WatchAsync();
        // The tab may have been disposed while the load or the subscribe was awaiting.
        if (_disposed)
            await StopWatchingAsync();
    }

    /// <summary>
    /// Subscribes to this agent's module updates. Idempotent for the same
    /// agent, since <see cref="OnParametersSetAsync"/> also runs on renders
    /// that change nothing about which agent is shown.
    /// </summary>
    private async Task WatchAsync()
    {
        // OnParametersSetAsync runs on every parameter set, so without this check each re-render
        // would tear down and recreate the subscription for the same agent.
        if (_watching && _watchedAgentId == AgentId) return;

        await StopWatchingAsync();

        // Resolved here, not injected directly: the capability may not be
        // registered, and the tab works without it.
        var watcher = Services.GetService<IModuleAgentWatcher>();
        if (watcher is null) return;

        // Marked as watching before the await so that a second OnParametersSetAsync arriving while
        // WatchAsync is still pending takes the early return instead of subscribing twice.
        _watching = true;
        _watchedAgentId = AgentId;

        try
        {
            _watch = await watcher.WatchAsync(AgentId, OnModuleUpdateAsync, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The tab still works, it just no longer refreshes on its own -
            // which was the behaviour before this existed.
            _watching = false;
            Logger.LogWarning(ex, "Power: live updates for this agent are unavailable - the tab will not refresh by itself");
        }
    }

    private async Task OnModuleUpdateAsync(ModuleAgentUpdate update)
    {
        // The watcher may deliver updates for other modules, or for an agent this tab showed
        // before AgentId changed; only power updates for the agent shown now trigger a reload.
        if (update.AgentId != AgentId ||
            !string.Equals(update.ModuleId, "power", StringComparison.OrdinalIgnoreCase))
            return;

        // The callback can arrive off the renderer's synchronization context, so the reload and the
        // re-render are marshalled through InvokeAsync rather than called directly.
        await InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    private async Task StopWatchingAsync()
    {
        var watch = _watch;
        _watch = null;
        _watching = false;

        if (watch is null) return;

        // Detached from the field and the flags cleared before disposing, so a failing or slow
        // dispose never leaves a stale subscription that a later WatchAsync would treat as still
        // live.
        try
        {
            await watch.DisposeAsync();
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Power: the live-update subscription did not close cleanly");
        }
    }

    /// <summary>
    /// Disposal goes through the same path as an agent switch, so a failing unsubscribe is logged,
    /// not thrown from component teardown.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _disposed = true;
        return new(StopWatchingAsync());
    }

    private async Task LoadAsync()
    {
        // All three are re-read together and _loaded is set only at the end, so the render never
        // mixes a new policy with an old report as if both were complete.
        _enforcement = (await Settings.GetAsync(CancellationToken.None)).EnforcementEnabled;
        _effective = await Resolver.ResolveAsync(AgentId, CancellationToken.None);
        _reported = await Reported.GetAsync(AgentId, CancellationToken.None);
        _loaded = true;
    }

    /// <summary>
    /// The agent's last report for one setting, when there is one. Keyed,
    /// because the report does not carry the friendly name - the catalogue does.
    /// </summary>
    private PowerReportedValue? Read(string settingKey)
        => _reported?.Settings.FirstOrDefault(v => v.SettingKey == settingKey);

    /// <summary>
    /// Where one setting stands against the agent's last report.
    /// </summary>
    private PowerDriftState State(string settingKey, PowerValue desired)
    {
        // Widened to nullable only to match the parameter type of PowerDrift.Evaluate; the value
        // itself is never null here.
        PowerValue? value = desired;
        var read = Read(settingKey);

        return PowerDrift.Evaluate(
            value,
            read,
            _reported?.HasBattery ?? true,
            _effective?.Policy is { } p ? p.ModifiedAt ?? p.CreatedAt : null);
    }

    /// <summary>
    /// The settings the policy manages, already ordered the way the catalogue
    /// groups them so rows from the same area sit together.
    /// </summary>
    private static List<(PowerSetting Setting, PowerValue Value)> Managed(PowerPolicy policy)
        => PowerCatalog.All
            .Where(s => policy.Values.ContainsKey(s.Key))
            .Select(s => (s, policy.Values[s.Key] ?? PowerValue.Unmanaged))
            .ToList();

    /// <summary>
    /// A friendly name and its unit, joined with the same rule the agent uses
    /// (see <see cref="PowerDisplay"/>).
    /// </summary>
    private string Name(PowerSetting setting)
    {
        var unit = PowerDisplay.UnitKey(setting);
        return unit is null ? Localizer[setting.TitleKey] : $"{Localizer[setting.TitleKey]} ({Localizer[unit]})";
    }

    private string Format(PowerSetting setting, int? value)
        => PowerDisplay.Format(setting, value, key => Localizer[key]);

    /// <summary>
    /// One side of a row - desired versus reported. Both are kept as separate,
    /// labelled lines so it is clear which one the policy wants and which one
    /// the machine did. An agent that never reported has no second line.
    /// </summary>
    private PowerCell Cell(PowerSetting setting, int? desired, int? actual, bool reported)
    {
        string want = Format(setting, desired);

        if (!reported)
            return new PowerCell(want, null);

        string got = Format(setting, actual);

        // In step is shown as a single value rather than the same thing twice.
        return new PowerCell(want, got == want ? null : got);
    }

    /// <summary>
    /// How a reported value is styled: red where it disagrees, so the line that
    /// is wrong is the one that stands out.
    /// </summary>
    private static string? ProblemClass(PowerDriftState state) => state switch
    {
        PowerDriftState.Drift => "power-agent-actual-problem",
        PowerDriftState.Failed => "power-agent-actual-problem power-agent-actual-crit",
        _ => null,
    };

    private static string? StateClass(PowerDriftState state) => state switch
    {
        PowerDriftState.Drift => "power-agent-state-problem",
        PowerDriftState.Failed => "power-agent-state-problem power-agent-state-crit",
        _ => "power-agent-state-normal",
    };

    /// <summary>
    /// An assignment made directly to the agent has no target to name, so only its priority is
    /// shown; other kinds name the target kind and key.
    /// </summary>
    private string SourceLine(PowerMatchedAssignment via) => via.TargetKind == PowerTargetKind.Agent
        ? Localizer.Get("Power.AgentTab.ViaAgent", via.Priority)
        : Localizer.Get("Power.AgentTab.Via",
            Localizer[$"Power.Settings.TargetKind.{via.TargetKind}"], via.TargetKey, via.Priority);

    private async Task ApplyAsync()
    {
        // A second click while a push is still in flight is ignored, so one click sends one apply.
        if (_applying) return;
        _applying = true;

        try
        {
            var outcome = await Sender.SendApplyAsync(AgentId, _username, CancellationToken.None);
            Report(outcome);
        }
        catch (Exception ex)
        {
            // Logged by type, not message.
            Logger.LogWarning("Power apply to one agent failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Power.Settings.Error.ApplyFailed"]);
        }
        finally
        {
            _applying = false;
        }
    }

    private async Task RefreshAsync()
    {
        // Same single-flight rule as ApplyAsync: repeated clicks during a pending request send
        // nothing more.
        if (_refreshing) return;
        _refreshing = true;

        try
        {
            var outcome = await Sender.SendStatusAsync(AgentId, CancellationToken.None);
            Report(outcome);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Power status request failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Power.Settings.Error.ApplyFailed"]);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Report(PowerSendOutcome outcome)
    {
        // Every PowerSendOutcome value needs a matching localisation key under
        // Power.Settings.Send, since the key is built from the enum name.
        var text = Localizer[$"Power.Settings.Send.{outcome}"];

        // Anything other than Sent, such as an agent that could not be reached, is reported as an
        // error.
        if (outcome == PowerSendOutcome.Sent) Toasts.ShowSuccess(text);
        else Toasts.ShowError(text);
    }
}
