/*
 * Renders the restart fleet page by hand through RenderTreeBuilder: a breadcrumb, the state tiles
 * and one table row per agent in the loaded RestartFleetView. OnInitializedAsync first checks the
 * view grant through RestartAccess. Only if that passes does it load the view from
 * IRestartFleetService and subscribe to the fleet-wide live channel, whose callback reloads and
 * re-renders. BuildRenderTree picks a branch from the shared fields _allowed, _loadFailed and
 * _fleet. DisposeAsync and the end of initialisation both consult _disposed, so a subscription
 * made after teardown is still stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Server.Services;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// The operator's one-stop answer to "what is waiting for a reboot
/// right now, and when does each one reboot?". It shows the fleet's
/// state tiles and one table row per pending agent, including the name
/// of the policy in force.
/// </summary>
/// <remarks>
/// Kept out of the per-device Restart tab: it is its own destination,
/// reachable from the policies page.
/// </remarks>
[Authorize]
[Route("/" + Path)]
public class RestartFleetPage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Feeds the Route attribute, giving the URL "/policies/restart/pending"; being internal, other
    /// code in the assembly can link here without repeating the string.
    /// </summary>
    internal const string Path = "policies/restart/pending";

    /// <summary>
    /// Header keys in display order; RenderRow emits its nine cells in this same order, so adding
    /// or moving a column means changing both places.
    /// </summary>
    private static readonly string[] ColumnKeys = new[]
    {
        "Restart.Fleet.Column.Agent",
        "Restart.Fleet.Column.Os",
        "Restart.Tab.PendingSince",
        "Restart.Tab.Reasons",
        "Restart.Column.Policy",
        "Restart.Column.State",
        "Restart.Tab.NextAction",
        "Restart.Fleet.Column.Snoozes",
        "Restart.Tab.LastReboot",
    };

    /// <summary>
    /// Only used to hand to RestartLive.WatchFleetAsync, which resolves what it needs from it.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ILogger<RestartFleetPage> Logger { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IRestartFleetService FleetService { get; set; } = null!;

    /// <summary>
    /// Null until the grant check finishes, and only an empty wrapper div renders then; true with
    /// no fleet yet shows the loading text; false shows the permission notice.
    /// </summary>
    private bool? _allowed;
    /// <summary>
    /// Reset to false by every successful load, so a later live reload can clear an earlier failure
    /// notice.
    /// </summary>
    private bool _loadFailed;
    private RestartFleetView? _fleet;
    /// <summary>
    /// The live subscription handle; it stays null until WatchFleetAsync returns, and DisposeAsync
    /// may run before that.
    /// </summary>
    private IAsyncDisposable? _watch;
    /// <summary>
    /// Set by DisposeAsync so initialisation can tell, after its awaits, that the page is already
    /// gone.
    /// </summary>
    private bool _disposed;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Localizer["Restart.Fleet.Title"]);
            title.AddContent(3, " - Obmelor");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-section restart-fleet-page");
        builder.AddAttribute(6, "data-testid", "restart-fleet-page");

        // Branch order matters: a failed reload keeps the old _fleet, but because _loadFailed is
        // tested first the notice replaces the stale table rather than sitting beside it.
        if (_allowed == false)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "settings-alert warning");
            builder.AddAttribute(9, "role", "alert");
            builder.AddAttribute(10, "data-testid", "restart-fleet-no-permission");
            builder.AddContent(11, Localizer["Restart.Error.NotAuthorized"]);
            builder.CloseElement();
        }
        else if (_loadFailed)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "settings-alert warning");
            builder.AddAttribute(14, "role", "status");
            builder.AddAttribute(15, "data-testid", "restart-load-failed");
            builder.AddContent(16, Localizer["Restart.Error.LoadFailed"]);
            builder.CloseElement();
        }
        else if (_fleet is { } fleet)
        {
            RenderFleet(builder, fleet);
        }
        else if (_allowed == true)
        {
            builder.OpenElement(17, "p");
            builder.AddContent(18, Localizer["Common.Loading"]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFleet(RenderTreeBuilder builder, RestartFleetView fleet)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "restart-crumb");
        builder.OpenElement(22, "a");
        builder.AddAttribute(23, "href", "policies/restart");
        builder.AddContent(24, Localizer["Restart.Policies.Title"]);
        builder.CloseElement();
        builder.AddContent(25, " / ");
        builder.AddContent(26, Localizer["Restart.Fleet.Title"]);
        builder.CloseElement();

        builder.OpenElement(27, "h3");
        builder.AddAttribute(28, "class", "restart-fleet-title");
        builder.AddContent(29, Localizer["Restart.Fleet.Title"]);
        builder.CloseElement();

        builder.OpenElement(30, "p");
        builder.AddAttribute(31, "class", "restart-muted");
        builder.AddContent(32, Localizer["Restart.Fleet.Intro"]);
        builder.CloseElement();

        // The tiles receive the whole view and read their own counts from it, so they cover the
        // fleet even when the table is empty.
        builder.OpenComponent<RestartFleetTiles>(33);
        builder.AddComponentParameter(34, nameof(RestartFleetTiles.Fleet), fleet);
        builder.CloseComponent();

        // With no rows the tiles and the closing note still render; only the table is swapped for
        // the empty message.
        if (fleet.Rows.Count == 0)
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "restart-placeholder");
            builder.AddAttribute(37, "data-testid", "restart-fleet-empty");
            builder.AddContent(38, Localizer["Restart.Fleet.Empty"]);
            builder.CloseElement();
        }
        else
        {
            RenderTable(builder, fleet.Rows);
        }

        builder.OpenElement(39, "p");
        builder.AddAttribute(40, "class", "restart-note");
        builder.AddContent(41, Localizer["Restart.Fleet.Note"]);
        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder, IEnumerable<RestartFleetRow> rows)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "restart-table-wrap");
        builder.OpenElement(52, "table");
        builder.AddAttribute(53, "class", "restart-table");
        builder.AddAttribute(54, "data-testid", "restart-fleet-table");

        builder.OpenElement(55, "thead");
        builder.OpenElement(56, "tr");
        // Every th in this loop reuses sequence numbers 57 and 58; Blazor expects one fixed number
        // per source position, and the ranges 0-18, 20-41, 50-59 and 60-96 never overlap across
        // the methods.
        foreach (var key in ColumnKeys)
        {
            builder.OpenElement(57, "th");
            builder.AddContent(58, Localizer[key]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "tbody");
        foreach (var row in rows)
        {
            RenderRow(builder, row);
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, RestartFleetRow row)
    {
        builder.OpenElement(60, "tr");
        builder.AddAttribute(61, "data-testid", "restart-fleet-row");
        // The agent id and state are exposed as attributes so a row can be picked out without
        // parsing its text.
        builder.AddAttribute(62, "data-agent", row.AgentId);
        builder.AddAttribute(63, "data-state", row.State);

        builder.OpenElement(64, "td");
        builder.AddAttribute(65, "class", "restart-host");
        builder.OpenElement(66, "a");
        builder.AddAttribute(67, "href", $"agents/{row.AgentId}");
        builder.AddContent(68, row.Hostname);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "td");
        builder.AddContent(70, row.OperatingSystem);
        builder.CloseElement();

        builder.OpenElement(71, "td");
        builder.AddAttribute(72, "class", "restart-mono");
        builder.AddContent(73, Time(row.PendingSince));
        builder.CloseElement();

        builder.OpenElement(74, "td");
        // Each reason code is localised under the "Inventory.RestartReason." prefix and the
        // results are joined with commas; an empty list leaves the cell blank.
        builder.AddContent(75, string.Join(", ", row.Reasons.Select(x => Localizer["Inventory.RestartReason." + x])));
        builder.CloseElement();

        builder.OpenElement(76, "td");
        builder.AddAttribute(77, "data-testid", "restart-fleet-policy");
        builder.AddContent(78, PolicyText(row));
        builder.CloseElement();

        builder.OpenElement(79, "td");
        builder.OpenElement(80, "span");
        // Tone may return an empty string, which leaves just "restart-chip " as the class, so only
        // Due, Stuck and Failed get a colour.
        builder.AddAttribute(81, "class", "restart-chip " + Tone(row.State));
        builder.AddAttribute(82, "data-testid", "restart-fleet-state");
        builder.AddContent(83, Localizer[$"Restart.State.{row.State}"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(84, "td");
        // With a concrete RestartAt the cell shows that time in monospace; without one it shows
        // state-specific text, e.g. state Due reads key "Restart.Tab.Next.Due".
        builder.AddAttribute(85, "class", row.RestartAt is null ? "restart-next" : "restart-mono");
        builder.AddContent(86, row.RestartAt is { } restartAt
            ? Time(restartAt)
            : Localizer[$"Restart.Tab.Next.{row.State}"]);
        // The scheduled time is added only when it differs from RestartAt, so equal values are not
        // printed twice; with RestartAt null and a schedule set, the state text and the scheduled
        // line both appear.
        if (row.NextScheduledRestart is { } scheduled && scheduled != row.RestartAt)
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "restart-fleet-scheduled");
            builder.AddAttribute(89, "data-testid", "restart-fleet-scheduled");
            builder.AddContent(90, Localizer.Get("Restart.Fleet.ScheduledAt", Time(scheduled)));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(91, "td");
        builder.AddAttribute(92, "class", "restart-mono");
        builder.AddContent(93, row.SnoozesUsed);
        builder.CloseElement();

        builder.OpenElement(94, "td");
        builder.AddAttribute(95, "class", "restart-mono");
        // Last reboot shows the date alone, unlike Time, which adds hours and minutes; null reads
        // "-".
        builder.AddContent(96, row.LastBootTime?.ToString("yyyy/MM/dd") ?? "-");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The page reads nothing per device, so the module grant
        // decides on its own whether it is reachable at all.
        _allowed = await RestartAccess.CanViewAsync(Authorization, AuthState);
        // Without the grant nothing is loaded or subscribed, leaving _allowed false for the
        // permission notice.
        if (_allowed != true)
        {
            return;
        }

        // The first load runs before subscribing, so the page has data even if no live event ever
        // arrives.
        await LoadAsync();

        // The fleet is fanned in from many agents, so the page watches
        // the fleet-wide channel and reloads on every event.
        _watch = await RestartLive.WatchFleetAsync(Services, Logger, async () =>
        {
            // StateHasChanged and the reload it shows must run on the renderer's dispatcher, which
            // a channel callback may not be on, so both go through InvokeAsync.
            await InvokeAsync(async () =>
            {
                // LoadAsync catches its own exceptions, so a failing reload inside the callback
                // becomes the load-failed notice instead of an unhandled error.
                await LoadAsync();
                // Needed because this reload comes from the channel, not a UI event, so Blazor
                // would not re-render on its own.
                StateHasChanged();
            });
        });

        // The page may have been torn down while the load or subscribe was in flight.
        if (_disposed)
        {
            // DisposeAsync may have run while _watch was still null, stopping nothing, so the
            // subscription made afterwards is stopped here.
            await RestartLive.StopAsync(_watch, Logger);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            // CancellationToken.None means disposing the page does not abort a load already
            // running.
            _fleet = await FleetService.GetAsync(CancellationToken.None);
            _loadFailed = false;
        }
        catch (Exception ex)
        {
            // A failed load is logged and shown as a load-failed notice
            // rather than surfacing as an error screen.
            Logger.LogWarning("Restart fleet load failed ({Error})", ex.GetType().Name);
            // _fleet is left as it was; the render branch order hides it behind the notice.
            _loadFailed = true;
        }
    }

    /// <summary>
    /// The time shown for a moment - the same form the per-device
    /// tab uses, so an agent reads identically wherever it appears.
    /// </summary>
    private static string Time(DateTimeOffset? at) =>
        at?.ToString("yyyy/MM/dd HH:mm") ?? "-";

    /// <summary>
    /// The name of the policy an agent is governed by, or the reason
    /// there is none - a human-held pin reads as itself rather than as
    /// an absence.
    /// </summary>
    private string PolicyText(RestartFleetRow r)
    {
        // A named policy wins; the held-by text appears only when no policy name is set, and the
        // no-policy text only when neither is.
        if (r.PolicyName is not null)
        {
            return r.PolicyName;
        }

        // For example a row with no PolicyName and HeldBy set renders "Restart.Fleet.HeldBy"
        // formatted with that value.
        return r.HeldBy is null
            ? Localizer["Restart.Fleet.NoPolicy"]
            : Localizer.Get("Restart.Fleet.HeldBy", r.HeldBy);
    }

    /// <summary>
    /// Same mapping as the tiles use, but with no zero-count case, since a row always stands for
    /// one agent.
    /// </summary>
    private static string Tone(RestartState state) => state switch
    {
        RestartState.Due => "chip-warn",
        RestartState.Stuck or RestartState.Failed => "chip-crit",
        _ => string.Empty,
    };

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Set before stopping so an OnInitializedAsync still awaiting its subscription sees the
        // flag and stops the watch itself.
        _disposed = true;
        return RestartLive.StopAsync(_watch, Logger);
    }
}
