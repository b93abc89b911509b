/*
 * Shows a summary of the restart fleet: how many rows are pending, how many are overdue and how
 * many machines restarted in the last 24 hours, plus a link to the pending list. On initialization
 * it loads the fleet view, then subscribes a live watch whose callback reloads the view and
 * re-renders. Nothing renders until that first load finishes. The _disposed flag covers disposal
 * that lands during either await; if it is set after the subscribe returns, initialization stops
 * the watch itself.
 */
using Obmelor.Server.Services;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

public class RestartPoliciesSummary : ComponentBase, IAsyncDisposable
{
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private ILogger<RestartPoliciesSummary> Logger { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IRestartFleetService FleetService { get; set; } = default!;

    private RestartFleetView? _fleet;
    private IAsyncDisposable? _watch;
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_fleet is not { } fleet)
            return;

        var overdue = fleet.Count(RestartState.Overdue);

        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "policies-stats");
        builder.AddAttribute(2, "data-testid", "restart-policies-summary");
        AddStat(builder, 3, "policies-stat", Localizer["Restart.Summary.Pending"], "summary-pending", fleet.Rows.Count);
        // Adds "warn" only when at least one row is overdue; for example, 3 overdue gives
        // "policies-stat warn".
        AddStat(builder, 4, "policies-stat " + (overdue > 0 ? "warn" : null), Localizer["Restart.State.Overdue"], "summary-overdue", overdue);
        AddStat(builder, 5, "policies-stat", Localizer["Restart.Summary.Restarted24h"], "summary-restarted", fleet.Restarted24h);
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "policies-note");
        builder.OpenElement(8, "a");
        builder.AddAttribute(9, "href", "policies/restart/pending");
        builder.AddAttribute(10, "data-testid", "summary-open-pending");
        builder.AddContent(11, Localizer["Restart.Fleet.Open"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, " · ");
        builder.AddContent(13, Localizer["Restart.Summary.Platforms"]);
        builder.CloseElement();
    }

    private static void AddStat(RenderTreeBuilder builder, int sequence, string cssClass, object? label, string testId, object? value)
    {
        // The region scopes sequence numbers 0–6 to this call, so the three stats can reuse them
        // under outer sequences 3, 4 and 5.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "dt");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "dd");
        builder.AddAttribute(5, "data-testid", testId);
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        _fleet = await FleetService.GetAsync(CancellationToken.None);
        // Re-checked after each await because DisposeAsync may run while the load or the subscribe
        // is still pending.
        if (_disposed)
            return;
        _watch = await RestartLive.WatchFleetAsync(Services, Logger, () => InvokeAsync(async () =>
        {
            _fleet = await FleetService.GetAsync(CancellationToken.None);
            StateHasChanged();
        }));
        if (_disposed)
            await RestartLive.StopAsync(_watch, Logger);
    }

    /// <summary>
    /// Stops the fleet watch; _watch is still null if the component is disposed before
    /// initialization finished, which then stops the watch itself.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Set before stopping, so an initialization still in flight stops any watch it creates
        // afterwards.
        _disposed = true;
        return RestartLive.StopAsync(_watch, Logger);
    }
}
