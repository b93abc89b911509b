/*
 * Renders a card of authored BIOS baselines by writing the Blazor render tree by hand instead of
 * through Razor markup. BuildRenderTree always emits the header and the legend, and between them
 * either an empty-state message or a table. The table has one row per summary, and each row's
 * compliance cell picks one of three displays. The component keeps no state of its own: toggle and
 * delete only raise OnToggle and OnDelete to the parent, while edit, view and new navigate
 * directly. Busy and CanManage together decide which controls appear and which are disabled.
 */
#pragma warning disable BL0006
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;

namespace Obmelor.Module.Bios;

public partial class BiosBaselinesTable : ComponentBase
{
    /// <summary>Authored BIOS baselines.</summary>
    [Parameter] public IReadOnlyList<BiosBaselineSummary> Summaries { get; set; } = Array.Empty<BiosBaselineSummary>();
    /// <summary>Whether the viewer may author; gates the New / delete controls and disables the switches.</summary>
    [Parameter] public bool CanManage { get; set; }
    /// <summary>Another deploy is in flight: the enable switch and delete are disabled so they can't race the distribution.</summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>Flip a baseline's enabled flag.</summary>
    [Parameter] public EventCallback<(BiosBaseline Baseline, bool Enabled)> OnToggle { get; set; }
    /// <summary>Delete a baseline.</summary>
    [Parameter] public EventCallback<BiosBaseline> OnDelete { get; set; }

    /// <summary>
    /// Set by dependency injection before the first render, which is why the null-forgiving default
    /// is enough.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;

    /// <summary>
    /// Added as a bare, valueless attribute on every element so that styles scoped by this
    /// attribute match the output. Markup written as raw strings never goes through AddAttribute,
    /// so it has to include the value itself, as the legend swatches do.
    /// </summary>
    private const string ScopeId = "b-mr3hokrx16";
    /// <summary>
    /// Emitted as markup between sibling elements to keep whitespace between them, as a template
    /// would, so inline items do not render flush against each other.
    /// </summary>
    private const string Gap = "\n";

    /// <summary>
    /// Sequence numbers are fixed literals tied to each call site, not counters, so the renderer
    /// can diff one render against the next. They run in order across all helper methods: the
    /// header uses 4–24, the empty message 25–29, the table and rows 30–175 and the legend 176–200.
    /// Any new call needs its own unused constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bios-card");
        builder.AddAttribute(2, "data-testid", "bios-baselines-card");
        builder.AddAttribute(3, ScopeId);

        RenderHeader(builder);

        // An empty list shows a message instead of an empty table. The text key depends on
        // CanManage, because only managers can act on an invitation to create a baseline.
        if (Summaries.Count == 0)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "bios-muted bios-card-body");
            builder.AddAttribute(27, "data-testid", "bios-baselines-empty");
            builder.AddAttribute(28, ScopeId);
            builder.AddContent(29, Localizer[CanManage ? "Bios.Baselines.Empty" : "Bios.Baselines.EmptyReadOnly"]);
            builder.CloseElement();
        }
        else
        {
            RenderTable(builder);
        }

        // The legend comes after both branches, so it appears even when there are no baselines.
        RenderLegend(builder);
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bios-card-head");
        builder.AddAttribute(6, ScopeId);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "bios-card-heading");
        builder.AddAttribute(9, ScopeId);
        builder.OpenElement(10, "h4");
        builder.AddAttribute(11, "class", "bios-card-title");
        builder.AddAttribute(12, ScopeId);
        builder.AddContent(13, Localizer["Bios.Baselines.Title"]);
        builder.CloseElement();
        builder.AddMarkupContent(14, Gap);
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "bios-card-sub");
        builder.AddAttribute(17, ScopeId);
        builder.AddContent(18, Localizer["Bios.Baselines.Intro"]);
        builder.CloseElement();
        builder.CloseElement();

        // Viewers without CanManage get no create button at all, rather than a disabled one.
        if (CanManage)
        {
            builder.OpenComponent<ActionButton>(19);
            builder.AddComponentParameter(20, "Type", ActionButtonType.Add);
            builder.AddComponentParameter(21, "Size", "icon");
            builder.AddComponentParameter(22, "data-testid", "bios-baseline-new");
            builder.AddComponentParameter(23, "Tooltip", Localizer["Bios.Baselines.NewTooltip"]);
            builder.AddComponentParameter(24, "OnClick",
                EventCallback.Factory.Create(this, () => Nav.NavigateTo("policies/bios/baselines/new")));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "bios-tablewrap");
        builder.AddAttribute(32, ScopeId);
        builder.OpenElement(33, "table");
        builder.AddAttribute(34, "class", "data-table bios-table");
        builder.AddAttribute(35, "data-testid", "bios-baselines");
        builder.AddAttribute(36, ScopeId);

        builder.OpenElement(37, "thead");
        builder.AddAttribute(38, ScopeId);
        builder.OpenElement(39, "tr");
        builder.AddAttribute(40, ScopeId);

        builder.OpenElement(41, "th");
        builder.AddAttribute(42, ScopeId);
        builder.AddContent(43, Localizer["Bios.Column.Baseline"]);
        builder.CloseElement();
        builder.AddMarkupContent(44, Gap);
        builder.OpenElement(45, "th");
        builder.AddAttribute(46, ScopeId);
        builder.AddContent(47, Localizer["Bios.Column.Vendor"]);
        builder.CloseElement();
        builder.AddMarkupContent(48, Gap);
        builder.OpenElement(49, "th");
        builder.AddAttribute(50, ScopeId);
        builder.AddContent(51, Localizer["Bios.Column.ModelMatch"]);
        builder.CloseElement();
        builder.AddMarkupContent(52, Gap);
        builder.OpenElement(53, "th");
        builder.AddAttribute(54, ScopeId);
        builder.AddContent(55, Localizer["Bios.Column.Enabled"]);
        builder.CloseElement();
        builder.AddMarkupContent(56, Gap);
        builder.OpenElement(57, "th");
        builder.AddAttribute(58, ScopeId);
        builder.AddContent(59, Localizer["Bios.Column.Agents"]);
        builder.CloseElement();
        builder.AddMarkupContent(60, Gap);
        builder.OpenElement(61, "th");
        builder.AddAttribute(62, "class", "bios-col-compliance");
        builder.AddAttribute(63, ScopeId);
        builder.AddContent(64, Localizer["Bios.Column.Compliance"]);
        builder.CloseElement();
        builder.AddMarkupContent(65, Gap);
        // The last header cell holds only visually hidden text, which gives the actions column a
        // name for assistive technology without showing a label.
        builder.OpenElement(66, "th");
        builder.AddAttribute(67, ScopeId);
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "visually-hidden");
        builder.AddAttribute(70, ScopeId);
        builder.AddContent(71, Localizer["Bios.Column.Actions"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, Gap);

        builder.OpenElement(73, "tbody");
        builder.AddAttribute(74, ScopeId);
        // Every row reuses the same sequence numbers from RenderRow. That is correct because they
        // identify a position in code, and the rows are told apart by their order in Summaries.
        foreach (var summary in Summaries)
        {
            RenderRow(builder, summary);
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one table row of seven cells whose order matches the header cells in RenderTable. A
    /// cell added or removed in one place must be matched in the other.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, BiosBaselineSummary summary)
    {
        // Captured in a local for each call, so every lambda created below closes over this row's
        // baseline and not a shared loop variable.
        var baseline = summary.Baseline;

        builder.OpenElement(75, "tr");
        builder.AddAttribute(76, "data-testid", "bios-baseline-row");
        builder.AddAttribute(77, "data-baseline", baseline.Name);
        builder.AddAttribute(78, ScopeId);

        builder.OpenElement(79, "td");
        builder.AddAttribute(80, ScopeId);
        builder.OpenElement(81, "a");
        builder.AddAttribute(82, "class", "bios-name bios-link");
        // The name link and the edit or view button both go to the same EditorPath for the
        // baseline's Id.
        builder.AddAttribute(83, "href", BiosBaselineEditorPage.EditorPath(baseline.Id));
        builder.AddAttribute(84, "data-testid", "bios-baseline-link");
        builder.AddAttribute(85, ScopeId);
        builder.AddContent(86, baseline.Name);
        builder.CloseElement();
        builder.AddMarkupContent(87, Gap);
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "bios-sub");
        builder.AddAttribute(90, ScopeId);
        // A missing or empty description adds nothing, so the line starts directly with the count.
        // Otherwise the description and a separator come first, for example "Workstations · "
        // followed by the count text.
        builder.AddContent(91, string.IsNullOrEmpty(baseline.Description) ? "" : baseline.Description + " · ");
        var settingCount = baseline.Settings.Count;
        // BiosDisplay.CountKey chooses the resource key from the count, and the same count is
        // passed as the format argument. Zero settings goes through the same path.
        builder.AddContent(92, Localizer.Get(BiosDisplay.CountKey("Bios.Baselines.AttributeCount", settingCount), new object[] { settingCount }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, Gap);

        builder.OpenElement(94, "td");
        builder.AddAttribute(95, ScopeId);
        builder.AddContent(96, baseline.Vendor);
        builder.CloseElement();
        builder.AddMarkupContent(97, Gap);

        builder.OpenElement(98, "td");
        builder.AddAttribute(99, ScopeId);
        builder.OpenElement(100, "span");
        builder.AddAttribute(101, "class", "bios-chip");
        builder.AddAttribute(102, ScopeId);
        builder.AddContent(103, baseline.ModelMatch);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, Gap);

        builder.OpenElement(105, "td");
        builder.AddAttribute(106, ScopeId);
        builder.OpenElement(107, "input");
        builder.AddAttribute(108, "type", "checkbox");
        builder.AddAttribute(109, "class", "bios-cb");
        // Boolean attribute values are handled by Blazor, which omits the attribute when the value
        // is false. An unchecked box therefore has no checked attribute at all.
        builder.AddAttribute(110, "checked", baseline.Enabled);
        // Disabled whenever the viewer cannot manage or a deploy is running. For example,
        // CanManage true with Busy true still disables the box.
        builder.AddAttribute(111, "disabled", !CanManage || Busy);
        builder.AddAttribute(112, "data-testid", "bios-baseline-enabled");
        builder.AddAttribute(113, "aria-label", Localizer["Bios.Baselines.EnabledLabel"]);
        // The handler does not change baseline.Enabled. It only reports the requested value to the
        // parent, and the box shows the new state only after the parent supplies updated
        // summaries.
        builder.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => OnToggle.InvokeAsync((baseline, e.Value is bool enabled && enabled))));
        builder.AddAttribute(115, ScopeId);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, Gap);

        builder.OpenElement(117, "td");
        builder.AddAttribute(118, "class", "bios-val");
        builder.AddAttribute(119, "data-testid", "bios-baseline-agents");
        builder.AddAttribute(120, ScopeId);
        // Agents is written as a number, and RenderCompliance reads the same value to decide
        // whether to show the zero-match warning.
        builder.AddContent(121, summary.Agents);
        builder.CloseElement();
        builder.AddMarkupContent(122, Gap);

        builder.OpenElement(123, "td");
        builder.AddAttribute(124, "data-testid", "bios-baseline-compliance");
        builder.AddAttribute(125, ScopeId);
        // The helper uses sequence numbers 126–156, so the next sibling in this row continues at
        // 157.
        RenderCompliance(builder, summary, baseline);
        builder.CloseElement();
        builder.AddMarkupContent(157, Gap);

        builder.OpenElement(158, "td");
        builder.AddAttribute(159, ScopeId);
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "bios-rowacts");
        builder.AddAttribute(162, ScopeId);

        builder.OpenComponent<ActionButton>(163);
        // The button is always present, but its icon and tooltip switch between edit and view. The
        // click target is the same editor path in both cases.
        builder.AddComponentParameter(164, "Type", CanManage ? ActionButtonType.Edit : ActionButtonType.View);
        builder.AddComponentParameter(165, "Size", "icon");
        builder.AddComponentParameter(166, "data-testid", "bios-baseline-edit");
        builder.AddComponentParameter(167, "Tooltip", Localizer[CanManage ? "Bios.Baselines.EditTooltip" : "Bios.Baselines.ViewTooltip"]);
        builder.AddComponentParameter(168, "OnClick",
            EventCallback.Factory.Create(this, () => Nav.NavigateTo(BiosBaselineEditorPage.EditorPath(baseline.Id))));
        builder.CloseComponent();

        // Delete exists only for managers. While Busy it is rendered but disabled, so it cannot
        // run during a distribution.
        if (CanManage)
        {
            builder.OpenComponent<ActionButton>(169);
            builder.AddComponentParameter(170, "Type", ActionButtonType.Delete);
            builder.AddComponentParameter(171, "Size", "icon");
            builder.AddComponentParameter(172, "data-testid", "bios-baseline-delete");
            builder.AddComponentParameter(173, "Disabled", Busy);
            builder.AddComponentParameter(174, "Tooltip", Localizer["Bios.Baselines.DeleteTooltip"]);
            builder.AddComponentParameter(175, "OnClick",
                EventCallback.Factory.Create(this, () => OnDelete.InvokeAsync(baseline)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Chooses one of three cell contents, in a fixed order of checks. A disabled baseline always
    /// shows the disabled chip, even with matching agents; for example, disabled with 5 agents
    /// shows "disabled". Only an enabled baseline with zero agents shows the warning, and an
    /// enabled one with agents shows the bar.
    /// </summary>
    private void RenderCompliance(RenderTreeBuilder builder, BiosBaselineSummary summary, BiosBaseline baseline)
    {
        if (!baseline.Enabled)
        {
            builder.OpenElement(126, "span");
            builder.AddAttribute(127, "class", "bios-chip bios-chip-na");
            builder.AddAttribute(128, "data-testid", "bios-baseline-disabled");
            builder.AddAttribute(129, ScopeId);
            builder.AddContent(130, Localizer["Bios.Baselines.Disabled"]);
            builder.CloseElement();
        }
        else if (summary.Agents == 0)
        {
            builder.OpenElement(131, "span");
            builder.AddAttribute(132, "class", "bios-chip bios-chip-warn");
            builder.AddAttribute(133, "data-testid", "bios-baseline-zero");
            builder.AddAttribute(134, ScopeId);
            // Constant icon markup passed as a MarkupString, so it is written raw instead of being
            // encoded as text.
            builder.AddContent(135, (MarkupString)"<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"m12 3 9 17H3L12 3Z\"/><path d=\"M12 9v5M12 17h.01\"/></svg>");
            builder.AddContent(136, Localizer["Bios.Baselines.MatchesZero"]);
            builder.CloseElement();
            builder.AddMarkupContent(137, Gap);
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "bios-sub");
            builder.AddAttribute(140, ScopeId);
            builder.AddContent(141, Localizer["Bios.Baselines.MatchesZeroNote"]);
            builder.CloseElement();
        }
        else
        {
            // The whole bar and its label are wrapped in one link to the compliance page. The
            // aria-label gives the link an accessible name, since the bar alone carries no text.
            builder.OpenElement(142, "a");
            builder.AddAttribute(143, "class", "bios-barlink");
            builder.AddAttribute(144, "href", "policies/bios/compliance");
            builder.AddAttribute(145, "aria-label", Localizer["Bios.Fleet.ComplianceLink"]);
            builder.AddAttribute(146, ScopeId);
            builder.OpenComponent<BiosBar>(147);
            // The three counts are passed separately, and BiosBar decides how they are drawn.
            builder.AddComponentParameter(148, "Compliant", summary.Compliant);
            builder.AddComponentParameter(149, "Drifted", summary.Drifted);
            builder.AddComponentParameter(150, "Unknown", summary.Unknown);
            builder.CloseComponent();
            builder.AddMarkupContent(151, Gap);
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "bios-barlbl");
            builder.AddAttribute(154, "data-testid", "bios-baseline-barlabel");
            builder.AddAttribute(155, ScopeId);
            // The same three counts are passed as format arguments in the order compliant,
            // drifted, unknown. The resource string must use its placeholders in that order.
            builder.AddContent(156, Localizer.Get("Bios.Baselines.BarLabel", new object[] { summary.Compliant, summary.Drifted, summary.Unknown }));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Static key for the three states used in the compliance bars, plus a note on the unknown
    /// state. Nothing here depends on parameters, so it renders the same on every render.
    /// </summary>
    private void RenderLegend(RenderTreeBuilder builder)
    {
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "bios-card-body");
        builder.AddAttribute(178, ScopeId);
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "bios-legend");
        builder.AddAttribute(181, ScopeId);

        builder.OpenElement(182, "span");
        builder.AddAttribute(183, ScopeId);
        // Each swatch is raw markup, so ScopeId is joined into the string by hand. Without it, the
        // scoped swatch styles would not match these elements.
        builder.AddMarkupContent(184, "<i class=\"bios-sw bios-sw-c\" " + ScopeId + "></i>");
        builder.AddContent(185, Localizer["Bios.Legend.Compliant"]);
        builder.CloseElement();
        builder.AddMarkupContent(186, Gap);

        builder.OpenElement(187, "span");
        builder.AddAttribute(188, ScopeId);
        builder.AddMarkupContent(189, "<i class=\"bios-sw bios-sw-d\" " + ScopeId + "></i>");
        builder.AddContent(190, Localizer["Bios.Legend.Drifted"]);
        builder.CloseElement();
        builder.AddMarkupContent(191, Gap);

        builder.OpenElement(192, "span");
        builder.AddAttribute(193, ScopeId);
        builder.AddMarkupContent(194, "<i class=\"bios-sw bios-sw-u\" " + ScopeId + "></i>");
        builder.AddContent(195, Localizer["Bios.Legend.Unknown"]);
        builder.CloseElement();
        builder.AddMarkupContent(196, Gap);

        builder.OpenElement(197, "span");
        builder.AddAttribute(198, "class", "bios-muted");
        builder.AddAttribute(199, ScopeId);
        builder.AddContent(200, Localizer["Bios.Legend.UnknownNote"]);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
