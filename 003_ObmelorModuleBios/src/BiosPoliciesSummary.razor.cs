/*
 * Renders a read-only stat block showing how many models the store knows, the fleet's supported
 * and not-supported counts, and a localized note below it. OnInitializedAsync loads both figures
 * from the injected store. BuildRenderTree emits nothing until the fleet summary is present, then
 * builds a definition list whose three entries each come from RenderStat.
 */
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Module.Bios;

/// <summary>
/// The at-a-glance stat block: how many models are known and the fleet's support-state
/// breakdown.
/// </summary>
public class BiosPoliciesSummary : ComponentBase
{
    private BiosFleetSummary? _fleet;

    private int _models;

    [Inject]
    private ILocalizationService Localizer { get; set; } = default!;

    [Inject]
    private IBiosStore Store { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Only the size of the returned model list is kept; the list itself is not stored.
        _models = (await Store.GetModelsAsync()).Count;
        _fleet = await Store.GetFleetSummaryAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The fleet summary stays null until OnInitializedAsync has finished awaiting it, so a
        // render before then produces no markup.
        if (_fleet is null)
        {
            return;
        }

        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "policies-stats");
        builder.AddAttribute(2, "data-testid", "bios-policies-summary");
        RenderStat(builder, 3, "Bios.Page.Models", "summary-models", _models);
        builder.AddMarkupContent(4, "\r\n        ");
        RenderStat(builder, 5, "Bios.Status.Supported", "summary-supported", _fleet.Supported);
        builder.AddMarkupContent(6, "\r\n        ");
        RenderStat(builder, 7, "Bios.Status.NotSupported", "summary-notsupported", _fleet.NotSupported);
        builder.CloseElement();

        builder.AddMarkupContent(8, "\r\n    ");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "policies-note");
        builder.AddContent(11, Localizer["Bios.PoliciesSummary.Platforms"]);
        builder.CloseElement();
    }

    /// <summary>One label/value pair of the stat block.</summary>
    private void RenderStat(RenderTreeBuilder builder, int sequence, string labelKey, string testId, object? value)
    {
        // The region gives each stat its own sequence-number scope, so the inner numbers 0 to 6
        // can repeat across the three calls without clashing in Blazor's diffing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "policies-stat");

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
