/*
 * Shows a BitLocker policy summary: on initialization it counts policies and assignments and loads
 * the fleet sync status, then renders a definition list of four stats followed by a localized
 * note. Rendering checks only the fleet status. Until that status is loaded, or if it comes back
 * null, the component outputs nothing. Labels are localized by key, and each value gets a
 * data-testid.
 */
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Module.Bitlocker;

public class BitlockerPoliciesSummary : ComponentBase
{
    [Inject] private IBitlockerPolicyStore Store { get; set; } = default!;
    [Inject] private IBitlockerSyncStateStore SyncState { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;

    /// <summary>
    /// Null means the data is not ready yet. It is also the only signal BuildRenderTree checks
    /// before drawing anything.
    /// </summary>
    private BitlockerFleetStatus? _fleet;
    private int _policies, _assignments;

    protected override async Task OnInitializedAsync()
    {
        // The three loads run one after another, and the fleet status is assigned last. Because
        // the render guard tests only _fleet, neither count is shown before all three loads have
        // finished.
        _policies = (await Store.GetPoliciesAsync()).Count;
        _assignments = (await Store.GetAssignmentsAsync()).Count;
        _fleet = await SyncState.GetFleetStatusAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor can render while this initialization is still awaiting. This guard keeps that
        // early render empty instead of showing zeros.
        if (_fleet is not { } fleet)
            return;

        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "policies-stats");
        builder.AddAttribute(2, "data-testid", "bitlocker-policies-summary");
        AddStat(builder, 3, "policies-stat", "Bitlocker.PoliciesSummary.Policies", "summary-policies", _policies);
        AddStat(builder, 4, "policies-stat", "Bitlocker.PoliciesSummary.Assignments", "summary-assignments", _assignments);
        // GetValueOrDefault turns a status that is missing from SyncCounts into 0. A fleet with no
        // in-sync agents therefore shows 0 rather than throwing.
        AddStat(builder, 5, "policies-stat ok", "Bitlocker.PoliciesSummary.InSync", "summary-insync",
            fleet.SyncCounts.GetValueOrDefault(BitlockerSyncStatus.InSync));
        AddStat(builder, 6, "policies-stat warn", "Bitlocker.PoliciesSummary.Drift", "summary-drift",
            fleet.SyncCounts.GetValueOrDefault(BitlockerSyncStatus.Drift));
        builder.CloseElement();

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "policies-note");
        builder.AddContent(9, Localizer["Bitlocker.PoliciesSummary.Platforms"]);
        builder.CloseElement();
    }

    private void AddStat(RenderTreeBuilder builder, int sequence, string cssClass, string labelKey, string testId, int value)
    {
        // The region gives AddStat its own sequence-number scope. Its inner numbers 0–6 can then
        // repeat on each call without clashing with the outer numbers 3–6 or with each other.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "dt");
        builder.AddContent(3, Localizer[labelKey]);
        builder.CloseElement();
        builder.OpenElement(4, "dd");
        builder.AddAttribute(5, "data-testid", testId);
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
