/*
 * Renders the BIOS tab for one agent as a Blazor component. Each time parameters are set, it loads
 * the agent view, the baseline compliance, the remediation items, the password escrow and two
 * permission flags from the injected stores. It then makes sure there is a live-update
 * subscription for this agent and one fleet-wide subscription; both reload the data and re-render
 * through InvokeAsync. BuildRenderTree assembles up to four cards from the loaded fields. The
 * settings card's rows come from Filtered, which merges reported settings with baseline
 * evaluations and applies the search, group and state values bound to the toolbar. DisposeAsync
 * raises a flag that the subscription code checks after each await, so a subscription that
 * finishes opening after disposal is closed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// What one agent carries, rendered as the tab on its detail page.
///
/// Only the current settings are shown.
/// </summary>
public class BiosAgentTab : ComponentBase, IAsyncDisposable
{
    /// <summary>Sort order for the compliance view: drift first.</summary>
    private static readonly BiosSettingState[] RowOrder =
    [
        BiosSettingState.Drifted,
        BiosSettingState.NotApplicable,
        BiosSettingState.Compliant,
        BiosSettingState.Unmanaged,
    ];

    /// <summary>
    /// Inline SVG markup. It is always wrapped in MarkupString when rendered, so Blazor emits it as
    /// raw markup rather than escaping it as text. aria-hidden keeps the icon out of the
    /// accessibility tree, because the text beside it carries the meaning.
    /// </summary>
    private const string InfoIcon =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 10v6M12 7h.01\"/></svg>";
    /// <summary>
    /// Used by the drifted-count chip in Chips and by the Drifted state cell in SettingRow, so the
    /// two drift indicators stay identical.
    /// </summary>
    private const string DriftIcon =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"m12 3 9 17H3L12 3Z\"/><path d=\"M12 9v5M12 17h.01\"/></svg>";
    /// <summary>
    /// Used by the compliant-count chip and by the Compliant state cell in SettingRow.
    /// </summary>
    private const string CheckIcon =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"m4.5 12.6 4.8 4.8L19.5 7.2\"/></svg>";

    /// <summary>
    /// Every store read, the refresh request and the live subscription are keyed by this id. When
    /// the parent points the same component instance at another agent, OnParametersSetAsync reloads
    /// for the new id and WatchAsync moves the subscription to it.
    /// </summary>
    [Parameter] public Guid AgentId { get; set; }

    /// <summary>
    /// Stays null until the first LoadAsync completes; FirmwareCard shows the loading text while it
    /// is null. Its Status decides which of the escrow and settings cards are rendered at all.
    /// </summary>
    private BiosAgentView? _view;
    /// <summary>
    /// The presence of a Baseline on this object switches on the Desired and State columns, the
    /// state filter, the drift-first ordering and the compliance chips. Without a baseline, the
    /// settings are listed as reported.
    /// </summary>
    private BiosAgentCompliance? _compliance;
    /// <summary>
    /// Opened at most once, on the first parameter set that finds it null, and not tied to AgentId.
    /// It is handed to BiosLive.StopAsync on disposal.
    /// </summary>
    private IAsyncDisposable? _fleetWatch;
    /// <summary>
    /// Starts empty, so the remediation card is skipped until a load returns items. Item zero
    /// supplies the card's header, and every item becomes one table row.
    /// </summary>
    private IReadOnlyList<BiosRemediationItem> _remediation = [];
    /// <summary>
    /// Bound to the search box on every keystroke (oninput); each change re-renders and re-runs
    /// Filtered. An empty or all-blank value applies no search.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Bound to the group select on change. The empty option value means all groups, and the
    /// comparison in Filtered ignores case.
    /// </summary>
    private string _group = "";
    /// <summary>
    /// Holds a BiosSettingState name from the state select, or an empty string for all states. An
    /// empty string fails Enum.TryParse in Filtered, so it applies no filter.
    /// </summary>
    private string _state = "";
    /// <summary>
    /// Set for the duration of RefreshAsync. It makes repeat clicks return early and drives the
    /// refresh button's IsLoading spinner.
    /// </summary>
    private bool _refreshing;

    // The live-update subscription and the agent it was opened for (the tab can be
    // pointed at another agent without recreating - Blazor reuses the component
    // instance - so the subscription has to follow the current agent).
    private IAsyncDisposable? _watch;
    /// <summary>
    /// The agent the current subscription belongs to. WatchAsync compares it with AgentId to decide
    /// whether the existing subscription can stay.
    /// </summary>
    private Guid _watchedAgentId;
    /// <summary>
    /// Set before the subscription call is awaited and cleared if the call throws or the
    /// subscription is stopped. A re-render arriving mid-await therefore sees it and does not
    /// subscribe twice.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Set first thing in DisposeAsync. OnParametersSetAsync checks it after each awaited
    /// subscription, so one that completes after disposal is closed at once.
    /// </summary>
    private bool _disposed;

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;
    /// <summary>
    /// Recomputed on every load. It shows the remediate button in Chips only together with a
    /// Drifted compliance state.
    /// </summary>
    private bool _canRemediate;
    /// <summary>
    /// Passed to BiosAgentViews.GetAsync together with the BIOS store to build the per-agent view.
    /// </summary>
    [Inject] private Obmelor.Module.Abstractions.IModuleHost Host { get; set; } = null!;
    [Inject] private IBiosSender Sender { get; set; } = null!;
    /// <summary>
    /// Gates only the password button in the escrow card's header. The escrow facts themselves are
    /// shown to everyone who sees a Supported agent.
    /// </summary>
    private bool _canSetPassword;
    /// <summary>
    /// Null when the store returns no entry. In that case the credential line falls back to the
    /// "none" text and the last-request fact is not rendered.
    /// </summary>
    private BiosPasswordEscrow? _escrow;
    [Inject] private BiosComplianceService Compliance { get; set; } = null!;
    [Inject] private IBiosPasswordEscrowStore Escrow { get; set; } = null!;
    [Inject] private IBiosStore Store { get; set; } = null!;
    [Inject] private IBiosRemediationStore Remediations { get; set; } = null!;
    /// <summary>
    /// Used for an optional lookup of IModuleAgentWatcher through GetService, which returns null
    /// when nothing is registered, and passed to BiosLive for the fleet subscription.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ILogger<BiosAgentTab> Logger { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IModuleToasts Toasts { get; set; } = null!;

    /// <summary>The colour of an escrow chip for an entry's delivery state.</summary>
    private static string EscrowChip(BiosEscrowState state) => state switch
    {
        BiosEscrowState.Confirmed => "bios-chip-ok",
        BiosEscrowState.Pending => "bios-chip-na",
        _ => "bios-chip-drift",
    };

    /// <summary>
    /// Runs on the first render and again whenever the parent supplies parameters, including
    /// re-renders with an unchanged AgentId. Data is loaded before the subscriptions are checked,
    /// so the first render after a parameter change already holds fresh data.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Reloads all six reads on every parameter set. Blazor renders once after the first
        // incomplete await here, so the tab can briefly show a newly loaded view next to the
        // previous compliance until the load finishes.
        await LoadAsync();
        // Watchers are idempotent: parameters get set on every re-render, so each
        // subscription is opened only once.
        await WatchAsync();
        // Disposal may have run while WatchAsync was awaiting. Without this check, the
        // subscription it just opened would stay alive and keep calling back into a disposed
        // component.
        if (_disposed)
            await StopWatchingAsync();
        // The null check makes the fleet subscription a one-time setup across all parameter sets.
        // It does not move with AgentId, unlike the per-agent watch.
        if (_fleetWatch is null)
        {
            // The callback reloads this tab's data. The last argument is a predicate over updates
            // that holds only where AgentId is Guid.Empty, that is, for updates not addressed to a
            // single agent.
            _fleetWatch = await BiosLive.WatchFleetAsync(
                Services, Logger,
                async () =>
                {
                    // The callback comes from outside the render context, so the reload and the
                    // re-render both run on the component's dispatcher.
                    await InvokeAsync(async () =>
                    {
                        await LoadAsync();
                        // Required because the reload happens outside a lifecycle method or event
                        // handler, so Blazor would not re-render on its own.
                        StateHasChanged();
                    });
                },
                static u => u.AgentId == Guid.Empty);
            // The same disposal check as for the per-agent watch. DisposeAsync may have already
            // run and found no fleet subscription to close while this one was still being opened.
            if (_disposed)
                await BiosLive.StopAsync(_fleetWatch, Logger);
        }
    }

    // ---- rendering -----------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constants per call site that Blazor's diff uses to match frames
        // between renders. Keep them unique within a method and increasing along the code. Loops
        // reuse the same numbers on every iteration, which is how Blazor expects repeated content
        // to look.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bios-agent-tab");
        builder.AddAttribute(2, "data-testid", "bios-agent-tab");
        // A null value makes Blazor omit the attribute, so before the first load the root carries
        // no data-status.
        builder.AddAttribute(3, "data-status", _view?.Status);

        // Always rendered, even before the view has loaded, so the refresh action is available
        // immediately.
        FirmwareCard(builder);

        // Password escrow only makes sense for firmware with a settings interface, so the card is
        // limited to Supported.
        if (_view is { Status: BiosAgentStatus.Supported } supported)
            EscrowCard(builder, supported);

        // An Error status still shows the settings card when the view carries a reported state. A
        // NotSupported or never-reported agent never gets one.
        if (_view is { Status: BiosAgentStatus.Supported or BiosAgentStatus.Error, State: { } state })
            SettingsCard(builder, state);

        // The card indexes item zero, so this count check is what makes that access valid.
        if (_remediation.Count > 0)
            RemediationCard(builder);

        builder.CloseElement();
    }

    /// <summary>The firmware card: the refresh action and what the agent reported.</summary>
    private void FirmwareCard(RenderTreeBuilder builder)
    {
        // The card holds a header with the title and refresh action, then exactly one of four
        // bodies chosen by the view's status.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "content-card tac-card bios-card");
        builder.AddAttribute(7, "data-testid", "bios-agent-firmware");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-header tac-card-head bios-card-head");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "bios-card-heading");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card-title tac-card-title bios-card-title");
        builder.AddContent(18, Localizer["Bios.AgentTab.FirmwareTitle"]);
        builder.CloseElement();
        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "bios-card-sub");
        builder.AddContent(23, Localizer["Bios.AgentTab.FirmwareSub"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "tac-card-actions");
        // The EventCallback is created with this component as receiver. Blazor therefore
        // re-renders the tab once RefreshAsync completes, which clears the spinner that
        // _refreshing turned on.
        builder.OpenComponent<ActionButton>(28);
        builder.AddComponentParameter(29, "Type", ActionButtonType.Refresh);
        builder.AddComponentParameter(30, "Size", "icon");
        builder.AddComponentParameter(31, "data-testid", "bios-agent-refresh");
        builder.AddComponentParameter(32, "IsLoading", _refreshing);
        builder.AddComponentParameter(33, "Tooltip", Localizer["Bios.AgentTab.RefreshTooltip"]);
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create(this, RefreshAsync));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Order matters here. The null check must come first because every later branch reads
        // _view.Status. Supported and Error share the final branch.
        if (_view is null)
        {
            builder.OpenElement(35, "p");
            builder.AddContent(37, Localizer["Common.Loading"]);
            builder.CloseElement();
        }
        else if (_view.Status == BiosAgentStatus.NeverReported)
        {
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "bios-muted");
            builder.AddAttribute(40, "data-testid", "bios-agent-never");
            builder.AddContent(42, Localizer["Bios.AgentTab.NeverReported"]);
            builder.CloseElement();
        }
        else if (_view.Status == BiosAgentStatus.NotSupported)
        {
            NotSupported(builder, _view);
        }
        else
        {
            // For Error, the reason is shown above the facts rather than replacing them. A null
            // Reason is passed as an empty argument to the formatted text.
            if (_view.Status == BiosAgentStatus.Error)
            {
                builder.OpenElement(140, "p");
                builder.AddAttribute(141, "class", "bios-error");
                builder.AddAttribute(142, "role", "status");
                builder.AddAttribute(143, "data-testid", "bios-agent-error");
                builder.AddContent(145, Localizer.Get("Bios.AgentTab.Error", _view.Reason ?? ""));
                builder.CloseElement();
            }
            // Facts returns a RenderFragment that renders nothing when State is null, so an Error
            // view without state shows only the error line.
            builder.AddContent(146, Facts(_view.State));
        }

        builder.CloseElement();
    }

    /// <summary>The facts and the callout for an agent whose firmware offers no settings interface.</summary>
    private void NotSupported(RenderTreeBuilder builder, BiosAgentView view)
    {
        // The layout follows the Facts grid but uses the hostname and the raw attribute count.
        // State may be null here, so every read of it is null-conditional.
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "bios-facts");
        builder.AddAttribute(45, "data-testid", "bios-agent-facts");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "bios-fact");
        builder.AddAttribute(49, "data-testid", "bios-fact-agent");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "bios-fact-k");
        builder.AddContent(54, Localizer["Bios.AgentTab.Agent"]);
        builder.CloseElement();
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "bios-fact-v bios-mono");
        builder.AddContent(59, view.Hostname);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "bios-fact");
        builder.AddAttribute(63, "data-testid", "bios-fact-vendor");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "bios-fact-k");
        builder.AddContent(68, Localizer["Bios.AgentTab.Model"]);
        builder.CloseElement();
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "bios-fact-v");
        // VendorModel joins manufacturer and model, or yields a dash when both are missing.
        builder.AddContent(73, VendorModel(view.State));
        builder.CloseElement();
        // The version line is added only when State exists and BiosVersion is non-empty.
        if (!string.IsNullOrEmpty(view.State?.BiosVersion))
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "bios-fact-s bios-mono");
            builder.AddContent(77, view.State.BiosVersion);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "bios-fact");
        builder.AddAttribute(81, "data-testid", "bios-fact-attributes");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "bios-fact-k");
        builder.AddContent(86, Localizer["Bios.AgentTab.Attributes"]);
        builder.CloseElement();
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "bios-fact-v bios-mono");
        // This falls back to 0 when the agent sent no state at all.
        builder.AddContent(91, view.State?.Settings.Count ?? 0);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "bios-fact");
        builder.AddAttribute(95, "data-testid", "bios-fact-state");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "bios-fact-k");
        builder.AddContent(100, Localizer["Bios.AgentTab.State"]);
        builder.CloseElement();
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "bios-fact-v");
        builder.OpenElement(105, "span");
        builder.AddAttribute(106, "class", "bios-chip bios-chip-unk");
        // The chip text is fixed because this method is reached only for the NotSupported status.
        builder.AddContent(108, Localizer["Bios.Status.NotSupported"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "bios-fact-s");
        builder.AddContent(113, Localizer["Bios.AgentTab.NotAnError"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "bios-callout");
        builder.AddAttribute(117, "role", "status");
        builder.AddAttribute(118, "data-testid", "bios-agent-not-supported");
        builder.OpenElement(120, "span");
        builder.AddAttribute(121, "class", "bios-callout-icon");
        builder.AddAttribute(122, "aria-hidden", "true");
        // The icon markup goes through MarkupString so it renders as SVG rather than as escaped
        // text.
        builder.AddContent(124, new MarkupString(InfoIcon));
        builder.CloseElement();
        builder.OpenElement(126, "span");
        builder.OpenElement(128, "strong");
        builder.AddContent(130, Localizer["Bios.Status.NotSupported"]);
        builder.AddContent(131, ".");
        builder.CloseElement();
        builder.AddContent(132, " ");
        builder.OpenElement(133, "span");
        builder.AddAttribute(134, "class", "bios-mono");
        builder.AddContent(136, view.Reason ?? "");
        builder.CloseElement();
        // This completes the sentence only where needed. A reason "abc" gets "abc.", a reason
        // "abc." is left alone, and a null or empty reason adds nothing.
        builder.AddContent(137, string.IsNullOrEmpty(view.Reason) || view.Reason.EndsWith('.') ? "" : ".");
        builder.AddContent(138, " ");
        builder.AddContent(139, Localizer["Bios.AgentTab.NotSupportedNote"]);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The password escrow card: the recorded credential and the last request.</summary>
    private void EscrowCard(RenderTreeBuilder builder, BiosAgentView view)
    {
        // Rendered only for Supported agents. Its body is the recorded credential and, when an
        // escrow entry exists, the state of the last request.
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "content-card tac-card bios-card");
        builder.AddAttribute(149, "data-testid", "bios-agent-escrow");
        // The attribute is omitted when there is no escrow entry, because Blazor drops attributes
        // whose value is null.
        builder.AddAttribute(150, "data-state", _escrow?.State);

        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "card-header tac-card-head bios-card-head");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "bios-card-heading");
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "card-title tac-card-title bios-card-title");
        builder.AddContent(161, Localizer["Bios.Password.EscrowTitle"]);
        builder.CloseElement();
        builder.OpenElement(163, "p");
        builder.AddAttribute(164, "class", "bios-card-sub");
        builder.AddContent(166, Localizer["Bios.Password.EscrowSub"]);
        builder.CloseElement();
        builder.CloseElement();
        // The action area exists only for users allowed to set the password. Without it, the
        // header has only the title block.
        if (_canSetPassword)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "tac-card-actions");
            builder.OpenComponent<BiosPasswordButton>(170);
            // The button takes a list of targets. Here it gets a one-element list holding this
            // agent's id and hostname.
            builder.AddComponentParameter(171, "Agents",
                (IReadOnlyList<BiosPasswordTarget>)new[] { new BiosPasswordTarget(AgentId, view.Hostname) });
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "bios-facts");

        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "bios-fact");
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "bios-fact-k");
        builder.AddContent(182, Localizer["Bios.Password.EscrowCredential"]);
        builder.CloseElement();
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "bios-fact-v");
        builder.AddAttribute(186, "data-testid", "bios-escrow-credential");
        // The fallback order is: the credential name if present; otherwise the confirmed-none text
        // when ConfirmedNone is true; otherwise the plain none text. With no escrow entry,
        // ConfirmedNone reads as false, so the plain none text is shown.
        builder.AddContent(188, _escrow?.CredentialName
            ?? (_escrow?.ConfirmedNone ?? false
                ? Localizer["Bios.Password.EscrowConfirmedNone"]
                : Localizer["Bios.Password.EscrowNone"]));
        builder.CloseElement();
        // The confirmation time is shown only once ConfirmedAt has a value.
        if (_escrow?.ConfirmedAt is { } confirmedAt)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "bios-fact-s bios-mono");
            // In a .NET custom format, "/" and ":" are replaced by the current culture's date and
            // time separators, so this text is not fixed across cultures. The same format is used
            // for every timestamp on the tab.
            builder.AddContent(192, confirmedAt.ToString("yyyy/MM/dd HH:mm:ss"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // The last-request fact requires an escrow entry, since it reads the state, requester and
        // request time directly.
        if (_escrow is { } escrow)
        {
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "bios-fact");
            builder.OpenElement(196, "div");
            builder.AddAttribute(197, "class", "bios-fact-k");
            builder.AddContent(199, Localizer["Bios.Password.EscrowLast"]);
            builder.CloseElement();
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "bios-fact-v");
            builder.OpenElement(204, "span");
            // EscrowChip maps Confirmed to the ok colour, Pending to the neutral colour and every
            // other state to the drift colour.
            builder.AddAttribute(205, "class", "bios-chip " + EscrowChip(escrow.State));
            builder.AddAttribute(206, "data-testid", "bios-escrow-state");
            // The resource key is built from the enum name, so each BiosEscrowState value needs a
            // matching "Bios.Password.State.{name}" entry.
            builder.AddContent(208, Localizer[$"Bios.Password.State.{escrow.State}"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "bios-fact-s");
            // Set maps to the set text, and any other pending mode to the remove text. No pending
            // mode gives a dash.
            var mode = escrow.PendingMode is { } pending
                ? Localizer[pending == BiosPasswordMode.Set ? "Bios.Password.ModeSet" : "Bios.Password.ModeRemove"]
                : "—";
            builder.AddContent(213, Localizer.Get("Bios.Password.EscrowLastSub",
                mode, escrow.RequestedBy, escrow.RequestedAt.ToString("yyyy/MM/dd HH:mm:ss")));
            builder.CloseElement();
            if (!string.IsNullOrEmpty(escrow.Message))
            {
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "bios-fact-s");
                builder.AddAttribute(216, "data-testid", "bios-escrow-message");
                builder.AddContent(218, escrow.Message);
                // The return code is appended in parentheses only when it is non-null. For
                // example, message "m" with code 5 renders as "m (5)".
                builder.AddContent(219, escrow.ReturnCode is null ? "" : $" ({escrow.ReturnCode})");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The settings card: every reported setting, against the baseline when one applies.</summary>
    private void SettingsCard(RenderTreeBuilder builder, BiosAgentState state)
    {
        // Both lists are computed once per render of the card and passed down, so the toolbar
        // count and the table body always describe the same filtered rows.
        var rows = Filtered();
        var groups = Groups();
        // A non-null baseline turns on the title link, the chips, the state filter, and the
        // Desired and State columns in both the header and every row.
        var baseline = _compliance?.Baseline;

        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "content-card tac-card bios-card");
        builder.AddAttribute(222, "data-testid", "bios-agent-attributes");
        // This exposes the agent's overall compliance state on the card. It is omitted when there
        // is no compliance result.
        builder.AddAttribute(223, "data-compliance", _compliance?.State);

        builder.OpenElement(225, "div");
        builder.AddAttribute(226, "class", "card-header tac-card-head bios-card-head");
        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "bios-card-heading");
        if (baseline is not null)
        {
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "card-title tac-card-title bios-card-title");
            builder.AddContent(234, Localizer["Bios.AgentTab.AppliedTitle"]);
            builder.CloseElement();
            builder.OpenElement(236, "p");
            builder.AddAttribute(237, "class", "bios-card-sub");
            builder.AddAttribute(238, "data-testid", "bios-agent-baseline");
            builder.OpenElement(240, "a");
            builder.AddAttribute(241, "class", "bios-link bios-mono");
            // The link goes to the editor of the matched baseline, built from its id.
            builder.AddAttribute(242, "href", BiosBaselineEditorPage.EditorPath(baseline.Id));
            builder.AddAttribute(243, "data-testid", "bios-agent-baseline-link");
            builder.AddContent(245, baseline.Name);
            builder.CloseElement();
            builder.AddContent(246, " · ");
            // The evaluation time shown is the collection time of the reported state, not the time
            // the compliance result was computed.
            builder.AddContent(247, Localizer.Get("Bios.AgentTab.Evaluated",
                state.CollectedAt.ToString("yyyy/MM/dd HH:mm:ss")));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "card-title tac-card-title bios-card-title");
            builder.AddContent(251, Localizer["Bios.AgentTab.AttributesTitle"]);
            builder.CloseElement();
            builder.OpenElement(253, "p");
            builder.AddAttribute(254, "class", "bios-card-sub");
            builder.AddContent(256, Localizer["Bios.AgentTab.AttributesSub"]);
            builder.CloseElement();
            builder.OpenElement(258, "p");
            builder.AddAttribute(259, "class", "bios-card-sub");
            builder.AddAttribute(260, "data-testid", "bios-agent-no-baseline");
            builder.AddContent(262, Localizer["Bios.AgentTab.NoBaseline"]);
            builder.AddContent(263, " ");
            builder.OpenElement(264, "a");
            builder.AddAttribute(265, "class", "bios-link");
            // A relative link to the baseline list, shown when no baseline matched this agent.
            builder.AddAttribute(266, "href", "policies/bios?view=baselines");
            builder.AddContent(268, Localizer["Bios.AgentTab.BaselinesLink"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // Chips needs both the baseline and the compliance object, so the pattern also binds the
        // non-null compliance for the call.
        if (baseline is not null && _compliance is { } compliance)
            Chips(builder, compliance);
        builder.CloseElement();

        // The baseline flag decides whether the toolbar offers the state filter, which Filtered
        // also ignores without a baseline.
        Toolbar(builder, state, rows, groups, baseline is not null);

        builder.OpenElement(347, "div");
        builder.AddAttribute(348, "class", "bios-scrollbox");
        builder.OpenElement(350, "table");
        builder.AddAttribute(351, "class", "data-table bios-table");
        builder.AddAttribute(352, "data-testid", "bios-agent-settings");
        builder.OpenElement(354, "thead");
        builder.OpenElement(356, "tr");
        builder.OpenElement(358, "th");
        builder.AddContent(360, Localizer["Bios.Column.Attribute"]);
        builder.CloseElement();
        builder.OpenElement(362, "th");
        builder.AddContent(364, Localizer["Bios.Column.Current"]);
        builder.CloseElement();
        // The Desired header is added under the same condition that SettingRow uses for its
        // Desired cell, so header and body columns stay aligned.
        if (baseline is not null)
        {
            builder.OpenElement(365, "th");
            builder.AddContent(367, Localizer["Bios.Column.Desired"]);
            builder.CloseElement();
        }
        builder.OpenElement(368, "th");
        builder.AddContent(370, Localizer["Bios.Column.LegalValues"]);
        builder.CloseElement();
        builder.OpenElement(372, "th");
        builder.AddContent(374, Localizer["Bios.Column.Flags"]);
        builder.CloseElement();
        // The State column pairs with the state cell SettingRow adds under the same hasBaseline
        // flag.
        if (baseline is not null)
        {
            builder.OpenElement(375, "th");
            builder.AddContent(377, Localizer["Bios.AgentTab.State"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(379, "tbody");
        // Every row is rendered, with no paging. The scroll box around the table bounds its
        // height.
        foreach (var row in rows)
            SettingRow(builder, state, row, baseline is not null);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(480, "p");
        builder.AddAttribute(481, "class", "bios-muted bios-note");
        builder.AddContent(483, Localizer["Bios.AgentTab.CurrentNote"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The compliance counts of the applied baseline and the remediation entry point.</summary>
    private void Chips(RenderTreeBuilder builder, BiosAgentCompliance compliance)
    {
        // The drifted and not-applicable chips appear only for non-zero counts. The compliant chip
        // is always shown, even at zero.
        builder.OpenElement(269, "div");
        builder.AddAttribute(270, "class", "bios-chips");
        builder.AddAttribute(271, "data-testid", "bios-agent-chips");
        if (compliance.DriftedCount > 0)
        {
            builder.OpenElement(273, "span");
            builder.AddAttribute(274, "class", "bios-chip bios-chip-drift");
            builder.AddAttribute(275, "data-testid", "bios-chip-drifted");
            builder.AddContent(277, new MarkupString(DriftIcon));
            builder.AddContent(278, Localizer.Get("Bios.AgentTab.ChipDrifted", compliance.DriftedCount));
            builder.CloseElement();
        }
        builder.OpenElement(279, "span");
        builder.AddAttribute(280, "class", "bios-chip bios-chip-ok");
        builder.AddAttribute(281, "data-testid", "bios-chip-compliant");
        builder.AddContent(283, new MarkupString(CheckIcon));
        builder.AddContent(284, Localizer.Get("Bios.AgentTab.ChipCompliant", compliance.CompliantCount));
        builder.CloseElement();
        if (compliance.NotApplicableCount > 0)
        {
            builder.OpenElement(285, "span");
            builder.AddAttribute(286, "class", "bios-chip bios-chip-na");
            builder.AddAttribute(287, "data-testid", "bios-chip-na");
            builder.AddContent(289, Localizer.Get("Bios.AgentTab.ChipNotApplicable", compliance.NotApplicableCount));
            builder.CloseElement();
        }
        builder.OpenElement(290, "a");
        builder.AddAttribute(291, "class", "bios-link");
        builder.AddAttribute(292, "href", "policies/bios/compliance");
        builder.AddAttribute(293, "data-testid", "bios-agent-fleet-link");
        builder.AddContent(295, Localizer["Bios.Fleet.ComplianceLink"]);
        builder.CloseElement();
        // Remediation is offered only to users with the remediate permission, and only when the
        // agent as a whole is Drifted.
        if (_canRemediate && compliance.State == BiosComplianceState.Drifted)
        {
            builder.OpenComponent<BiosRemediateButton>(296);
            builder.AddComponentParameter(297, "Agent", compliance);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>The search box, the state and group filters and the row count.</summary>
    private void Toolbar(RenderTreeBuilder builder, BiosAgentState state, List<Row> rows, List<string> groups, bool hasBaseline)
    {
        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "bios-toolbar");

        // This is a hand-written two-way binding: the value is formatted from _search and the
        // binder writes it back on every input. SetUpdatesAttributeName tells Blazor that the
        // browser updates "value" itself, so the diff does not overwrite what the user is typing.
        builder.OpenElement(302, "input");
        builder.AddAttribute(303, "type", "search");
        builder.AddAttribute(304, "class", "form-input bios-search");
        builder.AddAttribute(305, "data-testid", "bios-agent-search");
        builder.AddAttribute(306, "placeholder", Localizer["Bios.AgentTab.Search"]);
        builder.AddAttribute(307, "aria-label", Localizer["Bios.AgentTab.Search"]);
        builder.AddAttribute(308, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(309, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (hasBaseline)
        {
            builder.OpenElement(311, "select");
            builder.AddAttribute(312, "class", "form-input bios-select");
            builder.AddAttribute(313, "data-testid", "bios-agent-state");
            builder.AddAttribute(314, "aria-label", Localizer["Bios.AgentTab.State"]);
            builder.AddAttribute(315, "value", BindConverter.FormatValue(_state));
            // The state select commits only on change. The binder stores the option's enum name,
            // which Filtered parses back.
            builder.AddAttribute(316, "onchange", EventCallback.Factory.CreateBinder(this, value => _state = value, _state));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(318, "option");
            // An option whose value is empty stands for all states and leaves _state empty.
            builder.AddAttribute(319, "value");
            builder.AddContent(321, Localizer["Bios.AgentTab.AllStates"]);
            builder.CloseElement();
            // The option order here is independent of RowOrder. Each value is the enum's name,
            // which must round-trip through Enum.TryParse in Filtered.
            foreach (var option in new[]
                     {
                         BiosSettingState.Drifted, BiosSettingState.Compliant,
                         BiosSettingState.NotApplicable, BiosSettingState.Unmanaged,
                     })
            {
                builder.OpenElement(322, "option");
                builder.AddAttribute(323, "value", option.ToString());
                builder.AddContent(325, Localizer[$"Bios.SettingState.{option}"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The group select appears only when at least one reported setting has a non-empty group
        // from its path.
        if (groups.Count > 0)
        {
            builder.OpenElement(326, "select");
            builder.AddAttribute(327, "class", "form-input bios-select");
            builder.AddAttribute(328, "data-testid", "bios-agent-group");
            builder.AddAttribute(329, "aria-label", Localizer["Bios.AgentTab.Group"]);
            builder.AddAttribute(330, "value", BindConverter.FormatValue(_group));
            builder.AddAttribute(331, "onchange", EventCallback.Factory.CreateBinder(this, value => _group = value, _group));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(333, "option");
            builder.AddAttribute(334, "value");
            builder.AddContent(336, Localizer["Bios.AgentTab.AllGroups"]);
            builder.CloseElement();
            foreach (var group in groups)
            {
                builder.OpenElement(337, "option");
                builder.AddAttribute(338, "value", group);
                builder.AddContent(340, group);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(341, "span");
        builder.AddAttribute(342, "class", "bios-meta");
        builder.AddAttribute(343, "data-testid", "bios-agent-count");
        // The text shows the count of shown rows against the count of reported settings, with keys
        // that vary with each count. Placeholder rows for missing baseline settings count as shown
        // but not as reported. For example, 40 reported settings plus 2 missing ones with no
        // filter gives 42 shown against 40 reported.
        builder.AddContent(345, Localizer.Get("Bios.AgentTab.Rows",
            Localizer.Get(BiosDisplay.CountKey("Bios.AgentTab.RowCount", rows.Count), rows.Count),
            Localizer.Get(BiosDisplay.CountKey("Bios.AgentTab.Reported", state.Settings.Count), state.Settings.Count)));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>One line of the firmware settings table.</summary>
    private void SettingRow(RenderTreeBuilder builder, BiosAgentState state, Row row, bool hasBaseline)
    {
        // This is called once per filtered row. Placeholder rows arrive with Missing set and a
        // setting that has no value and an Unknown type.
        var setting = row.Setting;
        // When Friendly yields a name, it leads and the raw name follows in a smaller line. When
        // it yields null, the raw name is shown alone.
        var friendly = BiosDisplay.Friendly(setting.Name, setting.DisplayName);

        builder.OpenElement(381, "tr");
        builder.AddAttribute(382, "data-testid", "bios-agent-setting");
        builder.AddAttribute(383, "data-setting", setting.Name);
        builder.AddAttribute(384, "data-state", row.State);
        // Only drifted rows get the highlight class. The null value for the others omits the class
        // attribute entirely.
        builder.AddAttribute(385, "class", row.State == BiosSettingState.Drifted ? "bios-drift-row" : null);

        builder.OpenElement(387, "td");
        builder.OpenElement(389, "div");
        builder.AddAttribute(390, "class", "bios-name");
        builder.AddContent(392, friendly ?? setting.Name);
        builder.CloseElement();
        if (friendly is not null)
        {
            builder.OpenElement(393, "div");
            builder.AddAttribute(394, "class", "bios-raw");
            builder.AddAttribute(395, "data-testid", "bios-raw-name");
            builder.AddContent(397, setting.Name);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(setting.Path))
        {
            builder.OpenElement(398, "div");
            builder.AddAttribute(399, "class", "bios-path");
            builder.AddContent(401, setting.Path);
            builder.CloseElement();
        }
        // A missing row names the model and firmware version that lacked the setting, with empty
        // text when either is unknown.
        if (row.Missing)
        {
            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "class", "bios-path");
            builder.AddAttribute(404, "data-testid", "bios-agent-missing");
            builder.AddContent(406, Localizer.Get("Bios.AgentTab.NotInFirmware", state.Model ?? "", state.BiosVersion ?? ""));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(408, "td");
        builder.AddAttribute(409, "class", "bios-value");
        // The value cell follows this precedence: a missing row gives a dash, a redacted setting
        // gives the redacted word instead of its value, a null or empty value gives the empty
        // word, and anything else shows the value verbatim.
        if (row.Missing)
        {
            builder.AddMarkupContent(411, "<span class=\"bios-muted\">—</span>");
        }
        else if (setting.IsRedacted)
        {
            builder.OpenElement(412, "span");
            builder.AddAttribute(413, "class", "bios-muted");
            builder.AddAttribute(414, "data-testid", "bios-agent-redacted");
            builder.AddContent(416, Localizer["Bios.Value.Redacted"]);
            builder.CloseElement();
        }
        else if (string.IsNullOrEmpty(setting.Value))
        {
            builder.OpenElement(417, "span");
            builder.AddAttribute(418, "class", "bios-muted");
            builder.AddContent(420, Localizer["Bios.Value.Empty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(421, "span");
            builder.AddAttribute(422, "class", "bios-mono");
            builder.AddContent(424, setting.Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The Desired cell is null for Unmanaged rows because they have no evaluation, so it shows
        // a dash.
        if (hasBaseline)
        {
            builder.OpenElement(425, "td");
            builder.AddAttribute(426, "class", "bios-value");
            builder.AddAttribute(427, "data-testid", "bios-agent-desired");
            if (row.Desired is null)
            {
                builder.AddMarkupContent(429, "<span class=\"bios-muted\">—</span>");
            }
            else
            {
                builder.OpenElement(430, "span");
                builder.AddAttribute(431, "class", "bios-mono");
                builder.AddContent(433, row.Desired);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(434, "td");
        builder.AddAttribute(435, "class", "bios-legal");
        // BiosDisplay.LegalLines turns the setting's type, allowed values, length bounds and
        // numeric bounds into display lines, resolving its text keys through the localizer. Each
        // line becomes its own div.
        foreach (var line in BiosDisplay.LegalLines(setting.Type, setting.PossibleValues,
                     setting.MinLength, setting.MaxLength, setting.LowerBound, setting.UpperBound,
                     k => Localizer[k]))
        {
            builder.OpenElement(437, "div");
            builder.AddContent(439, line);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(441, "td");
        if (setting.IsReadOnly)
        {
            builder.OpenElement(443, "span");
            builder.AddAttribute(444, "class", "bios-chip");
            builder.AddAttribute(445, "data-testid", "bios-flag-readonly");
            builder.AddContent(447, Localizer["Bios.Flag.ReadOnly"]);
            builder.CloseElement();
        }
        if (setting.RequiresPhysicalPresence)
        {
            builder.OpenElement(448, "span");
            builder.AddAttribute(449, "class", "bios-chip");
            builder.AddAttribute(450, "data-testid", "bios-flag-pp");
            builder.AddContent(452, Localizer["Bios.Flag.PhysicalPresence"]);
            builder.CloseElement();
        }
        // TypeFlag returns a key only for Integer and String. Enumeration, Unknown and any other
        // type get no type chip.
        if (TypeFlag(setting.Type) is { } flag)
        {
            builder.OpenElement(453, "span");
            builder.AddAttribute(454, "class", "bios-chip");
            builder.AddAttribute(455, "data-testid", "bios-flag-type");
            builder.AddContent(457, Localizer[flag]);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (hasBaseline)
        {
            builder.OpenElement(458, "td");
            builder.AddAttribute(459, "data-testid", "bios-agent-row-state");
            // The default branch covers Unmanaged and any state without its own case, shown as
            // muted text rather than a chip.
            switch (row.State)
            {
                case BiosSettingState.Compliant:
                    builder.OpenElement(461, "span");
                    builder.AddAttribute(462, "class", "bios-chip bios-chip-ok");
                    builder.AddContent(464, new MarkupString(CheckIcon));
                    builder.AddContent(465, Localizer["Bios.SettingState.Compliant"]);
                    builder.CloseElement();
                    break;
                case BiosSettingState.Drifted:
                    builder.OpenElement(466, "span");
                    builder.AddAttribute(467, "class", "bios-chip bios-chip-drift");
                    builder.AddContent(469, new MarkupString(DriftIcon));
                    builder.AddContent(470, Localizer["Bios.SettingState.Drifted"]);
                    builder.CloseElement();
                    break;
                case BiosSettingState.NotApplicable:
                    builder.OpenElement(471, "span");
                    builder.AddAttribute(472, "class", "bios-chip bios-chip-na");
                    builder.AddContent(474, Localizer["Bios.SettingState.NotApplicable"]);
                    builder.CloseElement();
                    break;
                default:
                    builder.OpenElement(475, "span");
                    builder.AddAttribute(476, "class", "bios-muted bios-micro");
                    builder.AddContent(478, Localizer["Bios.SettingState.Unmanaged"]);
                    builder.CloseElement();
                    break;
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The latest remediation: who asked for it and what each setting came to.</summary>
    private void RemediationCard(RenderTreeBuilder builder)
    {
        // Only the first item supplies the baseline name, requester and request time for the
        // header. The caller guarantees the list is not empty.
        var latest = _remediation[0];

        builder.OpenElement(484, "div");
        builder.AddAttribute(485, "class", "content-card tac-card bios-card");
        builder.AddAttribute(486, "data-testid", "bios-agent-remediation");

        builder.OpenElement(488, "div");
        builder.AddAttribute(489, "class", "card-header tac-card-head bios-card-head");
        builder.OpenElement(491, "div");
        builder.AddAttribute(492, "class", "bios-card-heading");
        builder.OpenElement(494, "div");
        builder.AddAttribute(495, "class", "card-title tac-card-title bios-card-title");
        builder.AddContent(497, Localizer["Bios.Remediation.Title"]);
        builder.CloseElement();
        builder.OpenElement(499, "p");
        builder.AddAttribute(500, "class", "bios-card-sub");
        builder.AddAttribute(501, "data-testid", "bios-remediation-sub");
        builder.AddContent(503, Localizer.Get("Bios.Remediation.Sub",
            latest.BaselineName ?? "—", latest.RequestedBy, latest.RequestedAt.ToString("yyyy/MM/dd HH:mm:ss")));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(505, "div");
        builder.AddAttribute(506, "class", "bios-scrollbox");
        builder.OpenElement(508, "table");
        builder.AddAttribute(509, "class", "data-table bios-table");
        builder.AddAttribute(510, "data-testid", "bios-remediation-table");
        builder.OpenElement(512, "thead");
        builder.OpenElement(514, "tr");
        builder.OpenElement(516, "th");
        builder.AddContent(518, Localizer["Bios.Column.Attribute"]);
        builder.CloseElement();
        builder.OpenElement(520, "th");
        builder.AddContent(522, Localizer["Bios.Column.Desired"]);
        builder.CloseElement();
        builder.OpenElement(524, "th");
        builder.AddContent(526, Localizer["Bios.Remediation.Outcome"]);
        builder.CloseElement();
        builder.OpenElement(528, "th");
        builder.AddContent(530, Localizer["Bios.Remediation.Detail"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(532, "tbody");
        // Each remediation item is one row holding its desired value, outcome chip and any message
        // from the agent.
        foreach (var item in _remediation)
        {
            // The display name is looked up from the currently reported settings by exact name. An
            // item whose setting is no longer reported falls back to its raw name.
            var friendly = BiosDisplay.Friendly(item.Name,
                _view?.State?.Settings.FirstOrDefault(x => x.Name == item.Name)?.DisplayName);
            builder.OpenElement(534, "tr");
            builder.AddAttribute(535, "data-testid", "bios-remediation-row");
            builder.AddAttribute(536, "data-setting", item.Name);
            builder.AddAttribute(537, "data-outcome", item.Outcome);
            builder.OpenElement(539, "td");
            builder.OpenElement(541, "div");
            builder.AddAttribute(542, "class", "bios-name");
            builder.AddContent(544, friendly ?? item.Name);
            builder.CloseElement();
            if (friendly is not null)
            {
                builder.OpenElement(545, "div");
                builder.AddAttribute(546, "class", "bios-raw");
                builder.AddAttribute(547, "data-testid", "bios-raw-name");
                builder.AddContent(549, item.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(551, "td");
            builder.AddAttribute(552, "class", "bios-value");
            builder.AddContent(554, item.Desired);
            builder.CloseElement();
            builder.OpenElement(556, "td");
            builder.OpenElement(558, "span");
            // OutcomeChip colours Applied and Verified as ok and Failed as drift; every other
            // outcome is neutral.
            builder.AddAttribute(559, "class", "bios-chip " + OutcomeChip(item.Outcome));
            // The key is built from the enum name, so each BiosRemediationOutcome value needs a
            // "Bios.Remediation.State.{name}" resource.
            builder.AddContent(561, Localizer[$"Bios.Remediation.State.{item.Outcome}"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(563, "td");
            builder.AddAttribute(564, "class", "bios-muted");
            builder.AddContent(566, item.Message ?? "");
            // As in the escrow card, the return code is appended in parentheses only when present.
            builder.AddContent(567, item.ReturnCode is { } code ? " (" + code + ")" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(569, "p");
        builder.AddAttribute(570, "class", "bios-muted bios-note");
        builder.AddContent(572, Localizer["Bios.Remediation.Note"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The chip colour for one remediation outcome, matching the colour scheme of the compliance
    /// chips.
    /// </summary>
    private static string OutcomeChip(BiosRemediationOutcome outcome) => outcome switch
    {
        BiosRemediationOutcome.Applied or BiosRemediationOutcome.Verified => "bios-chip-ok",
        BiosRemediationOutcome.Failed => "bios-chip-drift",
        _ => "bios-chip-na",
    };

    /// <summary>
    /// Returned as a fragment so FirmwareCard can add it as content. It renders into its own
    /// builder, and a null state renders nothing.
    /// </summary>
    private RenderFragment Facts(BiosAgentState? state) => builder =>
    {
        if (state is null) return;
        builder.OpenElement(573, "div");
        builder.AddAttribute(574, "class", "bios-facts");
        builder.AddAttribute(575, "data-testid", "bios-agent-facts");

        builder.OpenElement(577, "div");
        builder.AddAttribute(578, "class", "bios-fact");
        builder.AddAttribute(579, "data-testid", "bios-fact-vendor");
        builder.OpenElement(581, "div");
        builder.AddAttribute(582, "class", "bios-fact-k");
        builder.AddContent(584, Localizer["Bios.AgentTab.Vendor"]);
        builder.CloseElement();
        builder.OpenElement(586, "div");
        builder.AddAttribute(587, "class", "bios-fact-v");
        // Manufacturer is preferred over Vendor, with a dash when both are null.
        builder.AddContent(589, state.Manufacturer ?? state.Vendor ?? "—");
        builder.CloseElement();
        // A secondary line is added only when BiosDisplay.Provider returns a value for the
        // reported vendor.
        if (BiosDisplay.Provider(state.Vendor) is { } vendor)
        {
            builder.OpenElement(590, "div");
            builder.AddAttribute(591, "class", "bios-fact-s bios-mono");
            builder.AddContent(593, vendor);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(595, "div");
        builder.AddAttribute(596, "class", "bios-fact");
        builder.AddAttribute(597, "data-testid", "bios-fact-model");
        builder.OpenElement(599, "div");
        builder.AddAttribute(600, "class", "bios-fact-k");
        builder.AddContent(602, Localizer["Bios.AgentTab.ModelOnly"]);
        builder.CloseElement();
        builder.OpenElement(604, "div");
        builder.AddAttribute(605, "class", "bios-fact-v");
        builder.AddAttribute(606, "data-testid", "bios-agent-model");
        builder.AddContent(608, state.Model ?? "—");
        builder.CloseElement();
        // The ModelMatch of the matched baseline is shown under the model, so it is clear which
        // pattern selected the baseline.
        if (_compliance?.Baseline is { } matched)
        {
            // What the baseline matched ("ROG STRIX" or "*") - present only when
            // the agent matched one, so it never repeats the model on its own.
            builder.OpenElement(609, "div");
            builder.AddAttribute(610, "class", "bios-fact-s bios-mono");
            builder.AddAttribute(611, "data-testid", "bios-agent-matched-by");
            builder.AddContent(613, Localizer.Get("Bios.AgentTab.MatchedBy", matched.ModelMatch));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(615, "div");
        builder.AddAttribute(616, "class", "bios-fact");
        builder.AddAttribute(617, "data-testid", "bios-fact-version");
        builder.OpenElement(619, "div");
        builder.AddAttribute(620, "class", "bios-fact-k");
        builder.AddContent(622, Localizer["Bios.AgentTab.BiosVersion"]);
        builder.CloseElement();
        builder.OpenElement(624, "div");
        builder.AddAttribute(625, "class", "bios-fact-v bios-mono");
        builder.AddContent(627, state.BiosVersion ?? "—");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(629, "div");
        builder.AddAttribute(630, "class", "bios-fact");
        builder.AddAttribute(631, "data-testid", "bios-fact-collected");
        builder.OpenElement(633, "div");
        builder.AddAttribute(634, "class", "bios-fact-k");
        builder.AddContent(636, Localizer["Bios.AgentTab.CollectedAt"]);
        builder.CloseElement();
        builder.OpenElement(638, "div");
        builder.AddAttribute(639, "class", "bios-fact-v bios-mono");
        // The time the agent collected this state, not when the server stored it.
        builder.AddContent(641, state.CollectedAt.ToString("yyyy/MM/dd HH:mm:ss"));
        builder.CloseElement();
        builder.OpenElement(643, "div");
        builder.AddAttribute(644, "class", "bios-fact-s bios-mono");
        builder.AddAttribute(645, "data-testid", "bios-agent-attribute-count");
        // TypeBreakdown gives the total count along with the counts for each type.
        builder.AddContent(647, TypeBreakdown(state));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(649, "div");
        builder.AddAttribute(650, "class", "bios-fact");
        builder.AddAttribute(651, "data-testid", "bios-agent-passwords");
        builder.OpenElement(653, "div");
        builder.AddAttribute(654, "class", "bios-fact-k");
        builder.AddContent(656, Localizer["Bios.AgentTab.Passwords"]);
        builder.CloseElement();
        builder.OpenElement(658, "div");
        builder.AddAttribute(659, "class", "bios-fact-v");
        builder.AddContent(661, PasswordSummary(state));
        builder.CloseElement();
        // The summary line always appears; the per-password detail line appears only when the
        // firmware reported at least one password.
        if (state.Passwords.Count > 0)
        {
            // One line per password named by the firmware itself (BIOS, Master,
            // Admin, HDD, ...).
            builder.OpenElement(662, "div");
            builder.AddAttribute(663, "class", "bios-fact-s bios-mono");
            // Each password becomes "name: set/not set", and the entries are joined with a middle
            // dot in the order reported.
            builder.AddContent(665, string.Join(" · ", state.Passwords.Select(p => $"{p.Name}: {Localizer[p.IsSet ? "Bios.Password.Set" : "Bios.Password.NotSet"]}")));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Counts only the three listed types besides the total. Settings of any other type, such as
    /// Unknown, appear only in the total. For example, 50 settings with 30 enumerations, 15
    /// integers and 4 strings leave one setting counted in the total alone.
    /// </summary>
    private string TypeBreakdown(BiosAgentState state)
        => Localizer.Get(BiosDisplay.CountKey("Bios.AgentTab.TypeBreakdown", state.Settings.Count),
            state.Settings.Count,
            state.Settings.Count(s => s.Type == BiosSettingType.Enumeration),
            state.Settings.Count(s => s.Type == BiosSettingType.Integer),
            state.Settings.Count(s => s.Type == BiosSettingType.String));

    /// <summary>The firmware supervisor password state, as reported.</summary>
    private string PasswordSummary(BiosAgentState state)
    {
        // No reported passwords gives a dash. Otherwise the text counts the set passwords against
        // the total (1 set of 3 gives the "some set" text with 1 and 3), or shows the none-set
        // text when the count is zero.
        if (state.Passwords.Count == 0)
            return "—";
        var set = state.Passwords.Count(p => p.IsSet);
        return set > 0
            ? Localizer.Get("Bios.Password.SomeSet", set, state.Passwords.Count)
            : Localizer["Bios.Password.NoneSet"];
    }

    /// <summary>
    /// Joins only the non-empty parts. Manufacturer "A" with no model gives "A", both present give
    /// "A · B", and neither gives a dash.
    /// </summary>
    private static string VendorModel(BiosAgentState? state)
    {
        var value = string.Join(" · ", new[] { state?.Manufacturer, state?.Model }
            .Where(x => !string.IsNullOrEmpty(x)));
        return value.Length > 0 ? value : "—";
    }

    // ---- filtering and sorting -----------------------------------

    /// <summary>The kind flag a table cell shows, or <c>null</c> for an enumeration.</summary>
    private static string? TypeFlag(BiosSettingType type)
        => type == BiosSettingType.Integer ? "Bios.Flag.Integer"
           : type == BiosSettingType.String ? "Bios.Flag.String"
           : null;

    /// <summary>The distinct first path segments, for the group filter.</summary>
    private List<string> Groups()
        => (_view?.State?.Settings ?? [])
            .Select(s => BiosDisplay.Group(s.Path))
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The rows after the filters, drift first when a baseline is applied.</summary>
    private List<Row> Filtered()
    {
        // The evaluations carry what this agent's baseline declares; everything
        // the agent carries but the baseline does not mention is Unmanaged.
        var managed = (_compliance?.Settings ?? [])
            .ToDictionary(e => e.Name, StringComparer.Ordinal);
        // With no view or no reported state, this is empty, and only placeholder rows from the
        // baseline can appear.
        var reported = _view?.State?.Settings ?? [];
        // Reported settings are joined to evaluations by case-sensitive ordinal name, so
        // evaluation names must be unique (ToDictionary throws on a repeat). Each evaluation whose
        // name no reported setting carries becomes a placeholder: null value, Unknown type, no
        // allowed values, both flags false, and Missing set.
        IEnumerable<Row> rows = reported
            .Select(s => managed.TryGetValue(s.Name, out var evaluation)
                ? new Row(s, evaluation.Desired, evaluation.State)
                : new Row(s, null, BiosSettingState.Unmanaged))
            // A setting the baseline declares but the agent does not carry still
            // counts as drift, shown as a row the firmware has no value for.
            .Concat(managed.Values
                .Where(e => reported.All(r => r.Name != e.Name))
                .Select(e => new Row(
                    new BiosAgentSetting(e.Name, null, false, BiosSettingType.Unknown, [], false, false),
                    e.Desired, e.State, Missing: true)));

        // The group filter compares the first path segment with the chosen group, ignoring case.
        if (_group.Length > 0)
            rows = rows.Where(r => string.Equals(BiosDisplay.Group(r.Setting.Path), _group,
                StringComparison.OrdinalIgnoreCase));
        // The state filter applies only when a baseline exists, so a value left in _state after
        // the baseline disappears has no effect. Enum.TryParse compares case-sensitively here, so
        // the option values must match the enum names exactly.
        if (_compliance?.Baseline is not null && Enum.TryParse<BiosSettingState>(_state, out var filter))
            rows = rows.Where(r => r.State == filter);

        var query = _search.Trim();
        // The search matches the name, display name, value and path, ignoring case. Leading and
        // trailing spaces are removed first, so a query of only spaces matches everything.
        if (query.Length > 0)
            rows = rows.Where(r =>
                r.Setting.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (r.Setting.DisplayName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                // Never match redacted text - the word is no value.
                || (!r.Setting.IsRedacted
                    && (r.Setting.Value?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                || (r.Setting.Path?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));

        // Drift first, then not applicable, compliant and unmanaged: when a baseline
        // is applied the answer is what the agent gets wrong, so that part leads.
        if (_compliance?.Baseline is not null)
            rows = rows
                .OrderBy(r => Array.IndexOf(RowOrder, r.State))
                .ThenBy(r => r.Setting.Name, StringComparer.OrdinalIgnoreCase);

        // With a baseline, rows are sorted by their position in RowOrder and then by name,
        // ignoring case. A state missing from RowOrder would get index -1 and sort before drift.
        // Without a baseline, the reported order is kept, followed by any placeholder rows. The
        // query runs again on every render.
        return rows.ToList();
    }

    // ---- loading -------------------------------------------------

    private async Task LoadAsync()
    {
        // Builds the per-agent view from the module host and the BIOS store. Its Status picks the
        // cards that BuildRenderTree renders.
        _view = await BiosAgentViews.GetAsync(Host, Store, AgentId);
        // The compliance for this agent. Its Baseline and Settings feed the card header, the chips
        // and the rows in Filtered.
        _compliance = await Compliance.GetAgentAsync(AgentId);
        // Remediation items for this agent. Item zero supplies the remediation card's header.
        _remediation = await Remediations.GetAsync(AgentId);
        // Permissions are read again on every load, so a change takes effect on the next parameter
        // set or live update.
        _canRemediate = await BiosAccess.HasAsync(Authorization, AuthState, "bios.remediate");
        // The escrow panel states the fact (pending / recorded / verified) for
        // anyone who can see the tab; handling the password is gated separately.
        _escrow = await Escrow.GetAsync(AgentId);
        _canSetPassword = await BiosAccess.HasAsync(Authorization, AuthState, "bios.password");
    }

    /// <summary>
    /// Subscribes to the agent's live BIOS updates, once per agent, so the tab
    /// reloads itself when the agent reports.
    /// </summary>
    private async Task WatchAsync()
    {
        // This is the idempotence check. An active subscription for the same agent is kept, so
        // repeated parameter sets do nothing here.
        if (_watching && _watchedAgentId == AgentId) return;
        // Closes the previous agent's subscription before opening one for the new id, so updates
        // for the old agent stop arriving.
        await StopWatchingAsync();

        // Resolved optionally. Without a registered watcher, the tab works but never reloads on
        // its own, and the flags stay cleared.
        var watcher = Services.GetService<IModuleAgentWatcher>();
        if (watcher is null) return;
        // Both flags are set before the await, so a re-render that lands during it returns at the
        // idempotence check.
        _watching = true;
        _watchedAgentId = AgentId;
        // Awaited on purpose: the watcher has to be cached when this returns, or a
        // re-render that lands first would open a second one.
        try
        {
            // OnModuleUpdateAsync receives every update this subscription delivers and filters
            // them itself.
            _watch = await watcher.WatchAsync(AgentId, OnModuleUpdateAsync);
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the next parameter set try to subscribe again.
            _watching = false;
            Logger.LogWarning(ex, "BIOS: live updates for this agent are unavailable - the tab will not refresh by itself");
        }
    }

    /// <summary>
    /// Compares against the current AgentId when the update arrives, so an update for a previously
    /// watched agent is ignored even if it comes in after a switch. The module id comparison
    /// ignores case.
    /// </summary>
    private async Task OnModuleUpdateAsync(ModuleAgentUpdate update)
    {
        // Only this agent's BIOS updates reload the tab; a sweep of another
        // module's state must not.
        if (update.AgentId != AgentId
            || !string.Equals(update.ModuleId, "bios", StringComparison.OrdinalIgnoreCase))
            return;
        // Runs off the render thread, so the reload and the state change are marshalled through
        // InvokeAsync; calling StateHasChanged directly here could throw.
        await InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The fields are cleared before the await, so a second call made while the first is closing
    /// finds nothing to dispose and returns.
    /// </summary>
    private async Task StopWatchingAsync()
    {
        var watching = _watch;
        _watch = null;
        _watching = false;
        if (watching is null) return;
        try
        {
            await watching.DisposeAsync();
        }
        catch (Exception ex)
        {
            // A failure to close is only logged at debug level. The fields are already cleared, so
            // the tab behaves as unsubscribed either way.
            Logger.LogDebug(ex, "BIOS: the live-update subscription did not close cleanly");
        }
    }

    /// <summary>Stops the live updates when the tab is closed or switched away.</summary>
    public async ValueTask DisposeAsync()
    {
        // Raised before anything is awaited, so a concurrent OnParametersSetAsync sees it right
        // after its own awaits and closes what it opened.
        _disposed = true;
        await StopWatchingAsync();
        // The fleet subscription is handed to BiosLive.StopAsync together with the logger.
        await BiosLive.StopAsync(_fleetWatch, Logger);
    }

    /// <summary>
    /// Asks the agent for a fresh collection. The result reaches the database when
    /// the agent sends it; "delivered" is all the server can know.
    /// </summary>
    private async Task RefreshAsync()
    {
        // A second click while a request is pending returns here and sends nothing.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // The returned outcome only says how delivery to the agent went. Fresh data arrives
            // later through the live subscription.
            var outcome = await Sender.RequestCollectAsync(AgentId);
            var message = Localizer[$"Bios.Send.{outcome}"];
            // Every outcome other than Sent is shown as an error; the toast text is looked up
            // by the enum name, so each BiosSendOutcome value needs a "Bios.Send.{outcome}"
            // resource.
            if (outcome == BiosSendOutcome.Sent)
                Toasts.ShowSuccess(message);
            else
                Toasts.ShowError(message);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not the exception itself or its message.
            Logger.LogWarning("BIOS collect request failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Send.Failed"]);
        }
        finally
        {
            // Reset in finally, so the button leaves the loading state even when the request
            // throws. The EventCallback's re-render then shows the change.
            _refreshing = false;
        }
    }

    /// <summary>One line of the firmware settings table.</summary>
    private sealed record Row(
        BiosAgentSetting Setting,
        string? Desired,
        BiosSettingState State,
        bool Missing = false);
}
