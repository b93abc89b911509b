/*
 * Renders a small Policies-index card with three counts (policies, assignments and stored agent
 * states) and a link to the shortcuts page. The counts are read once, when the component
 * initializes. Until they arrive the component renders nothing.
 */
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Module.Shortcuts;

/// <summary>The Shortcuts card on the Policies index: how many policies, assignments and reporting agents there are.</summary>
public class ShortcutsPoliciesSummary : ComponentBase
{
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IShortcutsPolicyStore Store { get; set; } = default!;
    [Inject] private IShortcutsAgentStateStore States { get; set; } = default!;

    /// <summary>
    /// Stays null until OnInitializedAsync finishes. The render Blazor can run while those loads
    /// are awaited therefore draws nothing instead of zeros.
    /// </summary>
    private (int Policies, int Assignments, int Agents)? _counts;

    protected override async Task OnInitializedAsync()
    {
        var policies = await Store.GetPoliciesAsync(CancellationToken.None);
        var assignments = await Store.GetAssignmentsAsync(CancellationToken.None);
        // Counts every entry the agent state store returns, whether or not that agent is connected
        // now.
        var agents = await States.GetAllAsync(CancellationToken.None);
        _counts = (policies.Count, assignments.Count, agents.Count);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_counts is not { } counts)
        {
            return;
        }
        // Sequence numbers are fixed literals, as Blazor's diffing expects. Each stat uses a
        // single outer number (3, 4, 5).
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "policies-stats");
        builder.AddAttribute(2, "data-testid", "shortcuts-policies-summary");
        AddStat(builder, 3, Localizer["Shortcuts.Summary.Policies"], "summary-policies", counts.Policies);
        AddStat(builder, 4, Localizer["Shortcuts.Summary.Assignments"], "summary-assignments", counts.Assignments);
        AddStat(builder, 5, Localizer["Shortcuts.Summary.Agents"], "summary-agents", counts.Agents);
        builder.CloseElement();
        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "href", "policies/shortcuts");
        builder.AddContent(8, Localizer["Shortcuts.Summary.Open"]);
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion starts a fresh sequence-number scope. The inner numbers 0 to 6 can then repeat in
    /// all three calls without clashing with each other or with the 0 to 8 outside.
    /// </summary>
    private static void AddStat(RenderTreeBuilder builder, int sequence, string label, string testId, int value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "policies-stat");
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
}
