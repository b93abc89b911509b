/*
 * Renders a summary card showing how many power plans exist, how many assignments exist, and
 * whether enforcement is on. The two counts and the enforcement flag are read once, at
 * initialization, from the policy and settings stores. Nothing is rendered until all three reads
 * finish. After that the card is a definition list of three stats, followed by a localized note
 * about platforms.
 */
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Module.Power;

/// <summary>
/// Summary card: how many power plans and assignments exist and whether
/// enforcement is switched on.
/// </summary>
public class PowerPoliciesSummary : ComponentBase
{
    [Inject] private IPowerPolicyStore Store { get; set; } = default!;
    [Inject] private IPowerSettingsStore Settings { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;

    /// <summary>
    /// Set only after all three loads in OnInitializedAsync have returned.
    /// </summary>
    private bool _loaded;
    private int _policies, _assignments;
    private bool _enforcement;

    protected override async Task OnInitializedAsync()
    {
        // The three loads run one after another and are not cancellable.
        _policies = (await Store.GetPoliciesAsync(CancellationToken.None)).Count;
        _assignments = (await Store.GetAssignmentsAsync(CancellationToken.None)).Count;
        _enforcement = (await Settings.GetAsync(CancellationToken.None)).EnforcementEnabled;
        _loaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor can render before OnInitializedAsync completes. This guard keeps the default
        // zeros and false from appearing as if they were real values.
        if (!_loaded)
            return;

        // The numbers passed to the builder are fixed sequence ids that Blazor uses to diff the
        // tree. Each one must stay unique and constant within this method.
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "policies-stats");
        builder.AddAttribute(2, "data-testid", "power-policies-summary");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "policies-stat");
        builder.OpenElement(5, "dt");
        builder.AddContent(6, Localizer["Power.PoliciesSummary.Policies"]);
        builder.CloseElement();
        builder.OpenElement(7, "dd");
        builder.AddAttribute(8, "data-testid", "summary-policies");
        builder.AddContent(9, _policies);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "policies-stat");
        builder.OpenElement(13, "dt");
        builder.AddContent(14, Localizer["Power.PoliciesSummary.Assignments"]);
        builder.CloseElement();
        builder.OpenElement(15, "dd");
        builder.AddAttribute(16, "data-testid", "summary-assignments");
        builder.AddContent(17, _assignments);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        // When enforcement is enabled the stat also gets the ok class. Otherwise only
        // policies-stat applies.
        builder.AddAttribute(20, "class", "policies-stat " + (_enforcement ? "ok" : null));
        builder.OpenElement(21, "dt");
        builder.AddContent(22, Localizer["Power.PoliciesSummary.Enforcement"]);
        builder.CloseElement();
        builder.OpenElement(24, "dd");
        builder.AddAttribute(25, "data-testid", "summary-enforcement");
        // The flag picks the text key: On when enforcement is enabled, Off when it is not.
        builder.AddContent(26, Localizer[_enforcement ? "Power.PoliciesSummary.On" : "Power.PoliciesSummary.Off"]);
        builder.CloseElement();
        builder.CloseElement();

        // Closes the dl, so the platforms note below is rendered after the list as a sibling
        // element.
        builder.CloseElement();

        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "policies-note");
        builder.AddContent(30, Localizer["Power.PoliciesSummary.Platforms"]);
        builder.CloseElement();
    }
}
