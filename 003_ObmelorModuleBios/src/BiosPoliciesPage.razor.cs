/*
 * Renders the BIOS policies page as a hand-built render tree that switches between a catalog of
 * discovered models and a table of baselines. OnInitializedAsync reads the view from the URL,
 * checks management rights, loads the models, fleet figures and baseline summaries through
 * LoadAsync, and then registers a live watch that repeats that load on the renderer's context.
 * Picking a model loads its catalog into _entries, and Filtered narrows those entries by the
 * search text on every render. Enabling, disabling and deleting baselines each re-check rights in
 * GuardAsync, hold _busy while the write runs, and reload afterwards. DisposeAsync and
 * OnInitializedAsync share _disposed so the watch is stopped whichever of them finishes last.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;

namespace Obmelor.Module.Bios;

/// <summary>
/// BIOS policies page - the configuration hub for BIOS settings across the fleet: the catalog of
/// discovered settings and the baselines, switched with a segmented toggle. Choosing a model in the
/// catalog opens its settings in a detail card below it. Baselines are enabled / disabled straight
/// from the table and deleted after a confirmation, both through <see cref="BiosBaselineService"/>.
/// The fleet status bar re-reads on every check-in (<see cref="BiosLive"/>) and the baseline
/// summaries are read off the same fleet figures via
/// <see cref="BiosComplianceService.GetBaselineSummariesAsync"/>.
/// </summary>
public class BiosPoliciesPage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Link target that opens this page on the baselines view; OnInitializedAsync looks for its
    /// view=baselines query part.
    /// </summary>
    internal const string BaselinesPath = "policies/bios?view=baselines";

    /// <summary>
    /// Shared timestamp format for every date on the page; in .NET custom formats, '/' and ':' are
    /// replaced by the current culture's date and time separators.
    /// </summary>
    private const string Stamp = "yyyy/MM/dd HH:mm:ss";

    /// <summary>
    /// Inline icon markup placed in front of the stale chip in a model row through
    /// AddMarkupContent, so it is inserted as raw markup and not escaped.
    /// </summary>
    private const string StaleIcon =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 6v6l4 2\"/></svg>";

    /// <summary>
    /// Per-baseline figures handed to the baselines table; LoadAsync replaces the whole list, and
    /// it starts empty so the table can render before the first load.
    /// </summary>
    private IReadOnlyList<BiosBaselineSummary> _summaries = [];

    /// <summary>The two views of the segmented toggle.</summary>
    private enum View
    {
        Catalog,
        Baselines
    }

    /// <summary>
    /// Every discovered model, in store order; the catalog rows and the detail card's dropdown both
    /// index into this list, and its count appears in the fleet bar.
    /// </summary>
    private IReadOnlyList<BiosModelSummary> _models = [];
    /// <summary>
    /// Catalog entries of the selected model; SelectAsync fills it and Close empties it, and
    /// LoadAsync leaves it untouched.
    /// </summary>
    private IReadOnlyList<BiosCatalogEntry> _entries = [];
    /// <summary>
    /// Search text bound to the detail card's search box; SelectAsync and Close reset it to empty,
    /// which shows every entry.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Service provider passed to BiosLive when the fleet watch is registered.
    /// </summary>
    [Inject] private System.IServiceProvider Services { get; set; } = null!;
    [Inject] private ILogger<BiosPoliciesPage> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IModuleToasts Toasts { get; set; } = null!;
    /// <summary>
    /// Persists baseline saves and deletes, which ToggleAsync and DeleteAsync call after GuardAsync
    /// succeeds.
    /// </summary>
    [Inject] private BiosBaselineService Writer { get; set; } = null!;
    [Inject] private BiosComplianceService Compliance { get; set; } = null!;
    [Inject] private IBiosStore Store { get; set; } = null!;

    /// <summary>
    /// Fleet figures from the compliance service; the status bar is rendered only once this is set.
    /// </summary>
    private BiosFleetCompliance? _fleet;
    /// <summary>
    /// The default value is Catalog, so the page opens on the catalog unless the URL asks for
    /// baselines.
    /// </summary>
    private BiosPoliciesPage.View _view;
    /// <summary>
    /// Cached management right from initialisation; GuardAsync can clear it, after which the
    /// table's management controls and the delete modal are no longer rendered.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// True while a toggle or delete is running; it is passed to the table and the modal buttons,
    /// and it is cleared in a finally block so a failed write does not leave it set.
    /// </summary>
    private bool _busy;
    private BiosBaseline? _confirmDelete; // the row awaiting confirmation, or null

    // Held across renders, not disposed until the component is: IAsyncDisposable.DisposeAsync below.
    private IAsyncDisposable? _watch;
    /// <summary>
    /// Set by DisposeAsync; OnInitializedAsync checks it once the watch exists, because disposal
    /// can happen while initialisation is still awaiting.
    /// </summary>
    private bool _disposed;

    // The model whose settings sit in the detail card, or null while it is closed.
    private BiosModelSummary? _selected;

    /// <summary>
    /// Each part is wrapped in its own region so every helper can start its sequence numbers at 0
    /// without clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bios-page");
        builder.AddAttribute(2, "data-testid", "bios-page");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "section-header");
        builder.OpenElement(5, "h3");
        builder.AddContent(6, Localizer["Bios.Page.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "bios-hint");
        builder.AddContent(9, Localizer["Bios.Page.Intro"]);
        builder.CloseElement();

        // The fleet bar is left out until the first LoadAsync has set _fleet.
        if (_fleet != null)
        {
            builder.OpenRegion(10);
            RenderFleetBar(builder, _fleet);
            builder.CloseRegion();
        }

        builder.OpenRegion(11);
        RenderViewSwitch(builder);
        builder.CloseRegion();

        // Switching views does not clear _selected, so going back to the catalog shows the same
        // detail card again.
        if (_view == BiosPoliciesPage.View.Baselines)
        {
            builder.OpenRegion(12);
            RenderBaselines(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(13);
            RenderCatalog(builder);
            builder.CloseRegion();

            // The detail card appears only in the catalog view and only while a model is selected.
            if (_selected is { } selected)
            {
                builder.OpenRegion(14);
                RenderDetail(builder, selected);
                builder.CloseRegion();
            }
        }

        // The page container closes here, so the modal below is rendered as a sibling of the page
        // content and not inside it.
        builder.CloseElement();

        // Both conditions are needed: GuardAsync clears _canManage when rights are revoked, which
        // hides a pending confirmation even if _confirmDelete were still set.
        if (_canManage && _confirmDelete is { } pending)
        {
            builder.OpenRegion(15);
            RenderConfirmDelete(builder, pending);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// The baseline count comes from the fleet figures, while the model count comes from _models,
    /// so the two are refreshed by separate reads in LoadAsync.
    /// </summary>
    private void RenderFleetBar(RenderTreeBuilder builder, BiosFleetCompliance fleet)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bios-statusbar");
        builder.AddAttribute(2, "data-testid", "bios-fleet");

        builder.OpenElement(3, "strong");
        builder.AddMarkupContent(4, "<span class=\"bios-dot\" aria-hidden=\"true\"></span>");
        builder.AddContent(5, Localizer["Bios.Fleet.DriftOn"]);
        builder.CloseElement();

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "bios-muted");
        builder.AddAttribute(8, "data-testid", "bios-statusbar-baselines");
        // CountKey picks a localisation key from the count, so singular and plural wording can
        // differ, and the count is also passed as the format argument.
        builder.AddContent(9, Localizer.Get(
            BiosDisplay.CountKey("Bios.Fleet.Baselines", fleet.BaselineCount), fleet.BaselineCount));
        builder.CloseElement();

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "bios-muted");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "data-testid", "bios-fleet-models");
        // The number is rendered in its own span with a test id, separate from the localized label
        // after it.
        builder.AddContent(14, _models.Count);
        builder.CloseElement();
        builder.AddContent(15, " ");
        builder.AddContent(16, Localizer[BiosDisplay.CountKey("Bios.Fleet.Models", _models.Count)]);
        builder.CloseElement();

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "bios-muted");
        builder.AddAttribute(19, "data-testid", "bios-statusbar-evaluated");
        // The evaluation time is formatted with Stamp before being placed into the localized text.
        builder.AddContent(20, Localizer.Get("Bios.Fleet.Evaluated", fleet.EvaluatedAt.ToString(Stamp)));
        builder.CloseElement();

        builder.OpenElement(21, "a");
        builder.AddAttribute(22, "class", "bios-link");
        builder.AddAttribute(23, "href", "policies/bios/compliance");
        builder.AddAttribute(24, "data-testid", "bios-statusbar-compliance");
        builder.AddContent(25, Localizer["Bios.Fleet.ComplianceLink"]);
        builder.CloseElement();

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "bios-statusbar-right");
        // ToString(3) keeps only the major, minor and build parts of the module version, for
        // example 2.4.1 from 2.4.1.7.
        builder.AddContent(28, Localizer.Get("Bios.Fleet.Version", new BiosModule().Version.ToString(3)));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each tab's click handler only sets _view; the EventCallback re-renders the component after
    /// the handler, which is how the other view appears.
    /// </summary>
    private void RenderViewSwitch(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bios-seg");
        builder.AddAttribute(2, "role", "tablist");
        builder.AddAttribute(3, "aria-label", Localizer["Bios.Page.ViewSwitch"]);
        builder.AddAttribute(4, "data-testid", "bios-view-switch");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "role", "tab");
        // A null class value means Blazor leaves the attribute out, so only the active tab carries
        // the selected style.
        builder.AddAttribute(8, "class", _view == BiosPoliciesPage.View.Catalog ? "bios-seg-sel" : null);
        builder.AddAttribute(9, "aria-selected", _view == BiosPoliciesPage.View.Catalog);
        builder.AddAttribute(10, "data-testid", "bios-view-catalog");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _view = BiosPoliciesPage.View.Catalog;
        }));
        builder.AddContent(12, Localizer["Bios.Catalog.Title"]);
        builder.CloseElement();

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "role", "tab");
        builder.AddAttribute(16, "class", _view == BiosPoliciesPage.View.Baselines ? "bios-seg-sel" : null);
        builder.AddAttribute(17, "aria-selected", _view == BiosPoliciesPage.View.Baselines);
        builder.AddAttribute(18, "data-testid", "bios-view-baselines");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _view = BiosPoliciesPage.View.Baselines;
        }));
        builder.AddContent(20, Localizer["Bios.Baselines.Title"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The table receives the summaries and flags as parameters, and it reports changes through two
    /// callbacks and never writes itself.
    /// </summary>
    private void RenderBaselines(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BiosBaselinesTable>(0);
        builder.AddComponentParameter(1, "Summaries", _summaries);
        builder.AddComponentParameter(2, "CanManage", _canManage);
        builder.AddComponentParameter(3, "Busy", _busy);
        // ToggleAsync receives the baseline and the requested enabled state as a tuple, and it
        // saves without asking for confirmation.
        builder.AddComponentParameter(4, "OnToggle",
            EventCallback.Factory.Create<(BiosBaseline, bool)>(this, ToggleAsync));
        // Delete only records the baseline that is waiting for confirmation; the actual deletion
        // is done by DeleteAsync, which the modal's confirm button runs.
        builder.AddComponentParameter(5, "OnDelete",
            EventCallback.Factory.Create<BiosBaseline>(this, baseline =>
            {
                _confirmDelete = baseline;
            }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows an empty-state paragraph when no models are known, otherwise a table with one row per
    /// model; the closing note is rendered in both cases.
    /// </summary>
    private void RenderCatalog(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bios-card");
        builder.AddAttribute(2, "data-testid", "bios-catalog-card");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bios-card-head");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bios-card-heading");
        builder.OpenElement(7, "h4");
        builder.AddAttribute(8, "class", "bios-card-title");
        builder.AddContent(9, Localizer["Bios.Catalog.Title"]);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "bios-card-sub");
        builder.AddContent(12, Localizer["Bios.Catalog.Intro"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_models.Count == 0)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "bios-muted bios-card-body");
            builder.AddAttribute(15, "data-testid", "bios-catalog-empty");
            builder.AddContent(16, Localizer["Bios.Catalog.Empty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "bios-tablewrap");
            builder.OpenElement(19, "table");
            builder.AddAttribute(20, "class", "data-table bios-table");
            builder.AddAttribute(21, "data-testid", "bios-catalog-models");

            builder.OpenElement(22, "thead");
            builder.OpenElement(23, "tr");
            // Column headers are localisation keys, resolved as they are written, and the actions
            // column after them carries a visually hidden label.
            string[] headers =
            [
                "Bios.Column.Vendor", "Bios.Column.Model", "Bios.Column.Attributes", "Bios.Column.Agents",
                "Bios.Column.BiosVersions", "Bios.Column.FirstSeen", "Bios.Column.LastSeen"
            ];
            // Every header in the loop reuses the same sequence numbers, which Blazor allows for
            // repeated content produced by a loop.
            foreach (string header in headers)
            {
                builder.OpenElement(24, "th");
                builder.AddContent(25, Localizer[header]);
                builder.CloseElement();
            }
            builder.OpenElement(26, "th");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "visually-hidden");
            builder.AddContent(29, Localizer["Bios.Column.Actions"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "tbody");
            // Each row is rendered inside its own region so RenderModelRow can number its frames
            // from 0.
            foreach (BiosModelSummary model in _models)
            {
                builder.OpenRegion(31);
                RenderModelRow(builder, model);
                builder.CloseRegion();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(32, "p");
        builder.AddAttribute(33, "class", "bios-muted bios-note bios-card-body");
        builder.AddContent(34, Localizer["Bios.Catalog.Note"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one catalog row; both the model link and the view button open the model's settings
    /// in the detail card through SelectAsync.
    /// </summary>
    private void RenderModelRow(RenderTreeBuilder builder, BiosModelSummary model)
    {
        // Selection is matched by vendor and model values, so the highlight stays on the right row
        // after a reload replaces the model instances.
        bool selected = IsSelected(model);
        // Age is measured against the local clock; for example, a model last seen 9.8 days ago has
        // an age of 9.8 days.
        TimeSpan age = DateTime.Now - model.LastSeen;

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "data-testid", "bios-catalog-model");
        builder.AddAttribute(2, "data-model", model.Model);
        builder.AddAttribute(3, "class", selected ? "bios-selected" : null);

        builder.OpenElement(4, "td");
        builder.AddContent(5, model.Vendor);
        builder.CloseElement();

        builder.OpenElement(6, "td");
        builder.OpenElement(7, "a");
        // The empty href keeps the element a focusable link, and the preventDefault attribute
        // below stops the click from navigating.
        builder.AddAttribute(8, "href", "");
        builder.AddAttribute(9, "class", "bios-model-link");
        builder.AddAttribute(10, "data-testid", "bios-catalog-model-link");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(model)));
        builder.AddEventPreventDefaultAttribute(12, "onclick", true);
        builder.AddContent(13, model.Model);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddContent(15, model.SettingCount);
        builder.CloseElement();

        builder.OpenElement(16, "td");
        builder.AddContent(17, model.AgentCount);
        builder.CloseElement();

        builder.OpenElement(18, "td");
        builder.AddAttribute(19, "class", "bios-val");
        // A model with no recorded BIOS versions shows a dash; otherwise the versions are joined
        // with commas, for example "1.2.0, 1.3.1".
        builder.AddContent(20, model.BiosVersions.Count == 0 ? "—" : string.Join(", ", model.BiosVersions));
        builder.CloseElement();

        builder.OpenElement(21, "td");
        builder.AddAttribute(22, "class", "bios-val");
        builder.AddContent(23, model.FirstSeen.ToString(Stamp));
        builder.CloseElement();

        builder.OpenElement(24, "td");
        builder.AddAttribute(25, "class", "bios-val");
        builder.AddContent(26, model.LastSeen.ToString(Stamp));
        // The stale chip appears only when the age exceeds BiosDisplay.StaleAfter.
        if (age > BiosDisplay.StaleAfter)
        {
            builder.OpenElement(27, "div");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "bios-chip bios-chip-stale");
            builder.AddAttribute(30, "data-testid", "bios-model-stale");
            builder.AddMarkupContent(31, StaleIcon);
            // The cast truncates the day count, so an age of 9.8 days is shown as 9.
            builder.AddContent(32, Localizer.Get("Bios.Catalog.StaleDays", (int)age.TotalDays));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(33, "td");
        builder.OpenComponent<ActionButton>(34);
        builder.AddComponentParameter(35, "Type", ActionButtonType.View);
        builder.AddComponentParameter(36, "Size", "icon");
        builder.AddComponentParameter(37, "data-testid", "bios-catalog-open");
        builder.AddComponentParameter(38, "Tooltip", Localizer["Bios.Catalog.OpenTooltip"]);
        // The view button and the model link run the same SelectAsync call for the same model.
        builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create(this, () => SelectAsync(model)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the selected model's settings with a dropdown for picking another model, a search box,
    /// a count of shown versus total entries and the filtered settings table.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, BiosModelSummary model)
    {
        // The filter is computed once per render and used for both the count and the rows, so the
        // two always agree.
        List<BiosCatalogEntry> shown = Filtered();

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bios-card");
        builder.AddAttribute(2, "data-testid", "bios-catalog-detail");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bios-card-head");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bios-card-heading");
        builder.OpenElement(7, "h4");
        builder.AddAttribute(8, "class", "bios-card-title bios-mono");
        builder.AddContent(9, model.Model);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "bios-card-sub");
        builder.AddContent(12, Localizer.Get(
            BiosDisplay.CountKey("Bios.Catalog.DetailSub", model.SettingCount),
            model.Vendor, model.SettingCount, model.LastSeen.ToString(Stamp)));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<ActionButton>(13);
        builder.AddComponentParameter(14, "Type", ActionButtonType.Cancel);
        builder.AddComponentParameter(15, "Size", "icon");
        builder.AddComponentParameter(16, "data-testid", "bios-catalog-close");
        builder.AddComponentParameter(17, "Tooltip", Localizer["Bios.Catalog.CloseTooltip"]);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, Close));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "bios-card-body");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "bios-toolbar");

        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "class", "form-input bios-select");
        builder.AddAttribute(25, "data-testid", "bios-catalog-model-select");
        builder.AddAttribute(26, "aria-label", Localizer["Bios.Catalog.ModelSelect"]);
        // The dropdown's value is a position in _models, and it is -1 when no model matches, which
        // selects none of the options.
        builder.AddAttribute(27, "value", SelectedIndex());
        // A change re-parses the chosen position and opens that model's catalog through
        // OnModelChosenAsync.
        builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnModelChosenAsync));
        for (int i = 0; i < _models.Count; i++)
        {
            builder.OpenElement(29, "option");
            // Option values are positions in _models and not model names, since a model string
            // alone does not identify a catalog.
            builder.AddAttribute(30, "value", i);
            builder.AddContent(31, _models[i].Vendor);
            builder.AddContent(32, " · ");
            builder.AddContent(33, _models[i].Model);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "search");
        builder.AddAttribute(36, "class", "form-input bios-search");
        builder.AddAttribute(37, "data-testid", "bios-catalog-search");
        builder.AddAttribute(38, "placeholder", Localizer["Bios.Catalog.Search"]);
        builder.AddAttribute(39, "aria-label", Localizer["Bios.Catalog.Search"]);
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_search));
        // The binder updates _search on every input event, so each keystroke re-renders the card
        // and runs Filtered again.
        builder.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        // Marks the value attribute as one the input event updates, so the renderer keeps the
        // box's value in step with _search.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "bios-meta");
        builder.AddAttribute(44, "data-testid", "bios-catalog-count");
        // Shows the filtered count against the whole catalog, for example 12 of 340 while a search
        // is active.
        builder.AddContent(45, Localizer.Get("Bios.Catalog.Showing", shown.Count, _entries.Count));
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "bios-scrollbox");
        builder.OpenElement(48, "table");
        builder.AddAttribute(49, "class", "data-table bios-table");
        builder.AddAttribute(50, "data-testid", "bios-catalog-settings");

        builder.OpenElement(51, "thead");
        builder.OpenElement(52, "tr");
        // Column headers for the settings table, resolved through the localizer as each header
        // cell is written.
        string[] headers =
        [
            "Bios.Column.Attribute", "Bios.Column.Type", "Bios.Column.LegalValues",
            "Bios.Column.Flags", "Bios.Column.LastSeen"
        ];
        foreach (string header in headers)
        {
            builder.OpenElement(53, "th");
            builder.AddContent(54, Localizer[header]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "tbody");
        // One region per entry, so RenderSettingRow can start its sequence numbers at 0.
        foreach (BiosCatalogEntry entry in shown)
        {
            builder.OpenRegion(56);
            RenderSettingRow(builder, entry, model);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The model is passed in so each entry's last-seen time can be compared with the model's own
    /// last-seen time.
    /// </summary>
    private void RenderSettingRow(RenderTreeBuilder builder, BiosCatalogEntry entry, BiosModelSummary model)
    {
        // When Friendly returns null the raw setting name is used as the label, and the second
        // raw-name line is left out.
        string? friendly = BiosDisplay.Friendly(entry.Name, entry.DisplayName);

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "data-testid", "bios-catalog-setting");
        builder.AddAttribute(2, "data-setting", entry.Name);

        builder.OpenElement(3, "td");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bios-name");
        builder.AddContent(6, friendly ?? entry.Name);
        builder.CloseElement();
        // The raw name is shown under the friendly label only when a friendly label exists, so the
        // name never appears twice.
        if (friendly != null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "bios-raw");
            builder.AddAttribute(9, "data-testid", "bios-raw-name");
            builder.AddContent(10, entry.Name);
            builder.CloseElement();
        }
        // The path line is skipped for both null and empty paths.
        if (!string.IsNullOrEmpty(entry.Path))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "bios-path");
            builder.AddContent(13, entry.Path);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "td");
        builder.AddContent(15, entry.Type);
        builder.CloseElement();

        builder.OpenElement(16, "td");
        builder.AddAttribute(17, "class", "bios-legal");
        // BiosDisplay turns the type, the possible values and the length and bound limits into
        // display lines, using the localizer for fixed wording, and each line becomes its own div.
        foreach (string line in BiosDisplay.LegalLines(entry.Type, entry.PossibleValues, entry.MinLength,
                     entry.MaxLength, entry.LowerBound, entry.UpperBound, key => Localizer[key]))
        {
            builder.OpenElement(18, "div");
            builder.AddContent(19, line);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(20, "td");
        if (entry.IsReadOnly)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "bios-chip");
            builder.AddContent(23, Localizer["Bios.Flag.ReadOnly"]);
            builder.CloseElement();
        }
        if (entry.RequiresPhysicalPresence)
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "bios-chip");
            builder.AddContent(26, Localizer["Bios.Flag.PhysicalPresence"]);
            builder.CloseElement();
        }
        // Flags an entry as stale based on its last-seen time compared with the model's last-seen
        // time, as decided by BiosDisplay.IsStale.
        if (BiosDisplay.IsStale(entry.LastSeen, model.LastSeen))
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "bios-chip");
            builder.AddAttribute(29, "data-testid", "bios-flag-stale");
            builder.AddContent(30, Localizer["Bios.Flag.Stale"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(31, "td");
        builder.AddAttribute(32, "class", "bios-val");
        builder.AddContent(33, entry.LastSeen.ToString(Stamp));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The confirmation modal names the baseline; Cancel only clears _confirmDelete, and the delete
    /// button runs DeleteAsync.
    /// </summary>
    private void RenderConfirmDelete(RenderTreeBuilder builder, BiosBaseline baseline)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay tac-modal-overlay");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal tac-modal");
        builder.AddAttribute(4, "data-testid", "bios-confirm-dialog");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-label", Localizer["Bios.Baselines.ConfirmDeleteTitle"]);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header tac-modal-head");
        builder.OpenElement(10, "h3");
        builder.AddContent(11, Localizer["Bios.Baselines.ConfirmDeleteTitle"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal-body tac-modal-body");
        builder.OpenElement(14, "p");
        builder.AddContent(15, Localizer["Bios.Baselines.ConfirmDelete"]);
        builder.CloseElement();
        builder.OpenElement(16, "strong");
        builder.AddContent(17, baseline.Name);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-footer tac-modal-foot");
        builder.OpenComponent<ActionButton>(20);
        builder.AddComponentParameter(21, "Type", ActionButtonType.Cancel);
        builder.AddComponentParameter(22, "data-testid", "bios-confirm-cancel");
        // Cancel is disabled while a write is running, so the dialog cannot be dismissed in the
        // middle of a delete.
        builder.AddComponentParameter(23, "Disabled", _busy);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create(this, () =>
        {
            _confirmDelete = null;
        }));
        builder.CloseComponent();
        builder.OpenComponent<ActionButton>(25);
        builder.AddComponentParameter(26, "Type", ActionButtonType.Delete);
        builder.AddComponentParameter(27, "data-testid", "bios-confirm-ok");
        // The delete button shows a loading state while _busy is set.
        builder.AddComponentParameter(28, "IsLoading", _busy);
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, DeleteAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The steps run in order: view choice, rights check, first load, and only then the live watch,
    /// so a refresh cannot start before the first figures exist.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A link to BaselinesPath opens the page on the baselines view.
        if (new Uri(Nav.Uri).Query.Contains("view=baselines", StringComparison.OrdinalIgnoreCase))
        {
            _view = BiosPoliciesPage.View.Baselines;
        }

        // Rights are checked once here for rendering; every write checks them again in GuardAsync.
        _canManage = await BiosAccess.CanManageAsync(Authorization, AuthState);
        // The first load runs before the watch is registered, so the first paint already has
        // models and fleet figures.
        await LoadAsync();

        // Every user's fleet figure is refreshed on check-in, not just the reporting agent's.
        _watch = await BiosLive.WatchFleetAsync(Services, Logger, async () =>
        {
            // The check-in callback is not guaranteed to run on the renderer's context.
            // InvokeAsync marshals the reload and the re-render back onto it.
            await InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        });

        // Disposal may already have run while the awaits above were pending.
        if (_disposed)
        {
            // If DisposeAsync ran during the awaits above, it saw no watch to stop, so the watch
            // registered here is stopped now.
            await BiosLive.StopAsync(_watch, Logger);
        }
    }

    /// <summary>
    /// The fleet must be read before the summaries, because the summaries are computed from that
    /// same fleet object.
    /// </summary>
    private async Task LoadAsync()
    {
        // Only models, fleet figures and summaries are reloaded; the open detail card keeps its
        // entries and search text.
        _models = await Store.GetModelsAsync();
        _fleet = await Compliance.GetFleetAsync();
        // Deriving the summaries from the fleet just read keeps the table and the status bar on
        // the same figures.
        _summaries = await Compliance.GetBaselineSummariesAsync(_fleet);
    }

    /// <summary>
    /// Flip a baseline's enabled flag straight off the table. The toggle IS the affordance, so there
    /// is no confirm step: the baseline is saved through <see cref="BiosBaselineService"/> with its
    /// other fields and settings unchanged.
    /// </summary>
    private async Task ToggleAsync((BiosBaseline Baseline, bool Enabled) change)
    {
        (BiosBaseline baseline, bool enabled) = change;
        // On failure GuardAsync has already hidden the controls and shown an error, so the toggle
        // simply stops.
        if (!await GuardAsync())
        {
            return;
        }

        _busy = true;
        try
        {
            // The request copies every field of the stored baseline and replaces only the enabled
            // flag.
            var request = new BiosBaselineRequest(
                baseline.Name, baseline.Description, baseline.Vendor, baseline.ModelMatch,
                enabled, baseline.Settings);
            BiosBaselineSaveResult result = await Writer.SaveAsync(
                baseline.Id, request, await BiosAccess.UserAsync(AuthState));

            if (result.Saved)
            {
                // The success message depends on the new state, so enabling and disabling confirm
                // differently.
                Toasts.ShowSuccess(Localizer[enabled
                    ? "Bios.Baselines.EnabledToast" : "Bios.Baselines.DisabledToast"]);
            }
            else
            {
                // The error key is built from the problem's error name, for example
                // Bios.Baseline.Error.NotFound when the result carries no problem.
                Toasts.ShowError(Localizer["Bios.Baseline.Error." + (result.Problem?.Error ?? "NotFound")]);
            }

            // Reloading after either outcome lets the table show the stored state and not the
            // state the user clicked.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, and the user sees a generic save error.
            Logger.LogWarning("BIOS baseline toggle failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Baseline.Error.SaveFailed"]);
        }
        finally
        {
            // Cleared in finally so the table and buttons are usable again after success, failure
            // or an exception.
            _busy = false;
        }
    }

    /// <summary>
    /// Delete a baseline once the delete modal is confirmed. The authorisation is checked again
    /// here: the visible controls were rendered earlier, so a delete can land after the caller's
    /// rights were revoked.
    /// </summary>
    private async Task DeleteAsync()
    {
        // The pending baseline is copied before any await, so the delete acts on the row that was
        // confirmed even if _confirmDelete changes meanwhile.
        var doomed = _confirmDelete;
        // A null pending row means there is nothing to delete; if GuardAsync fails it has already
        // cleared the pending row.
        if (doomed == null || !await GuardAsync())
        {
            return;
        }

        _busy = true;
        try
        {
            if (await Writer.DeleteAsync(doomed.Id, await BiosAccess.UserAsync(AuthState)))
            {
                Toasts.ShowSuccess(Localizer["Bios.Baselines.Deleted"]);
            }
            else
            {
                Toasts.ShowError(Localizer["Bios.Baseline.Error.NotFound"]);
            }

            // The modal closes whether the baseline was deleted or was no longer found, but it
            // stays open when an exception is thrown.
            _confirmDelete = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Delete failures are logged by exception type and shown with the same generic save
            // error that toggles use.
            Logger.LogWarning("BIOS baseline delete failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Baseline.Error.SaveFailed"]);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The save/delete authorisation re-check: the visible controls were rendered earlier, so a
    /// write can land after the caller's rights were revoked. On failure the management controls
    /// are hidden and a pending delete is dropped.
    /// </summary>
    private async Task<bool> GuardAsync()
    {
        // Asks the authorization service again rather than trusting the cached _canManage.
        if (await BiosAccess.CanManageAsync(Authorization, AuthState))
        {
            return true;
        }

        // Clearing both fields hides the management controls and the delete modal on the next
        // render.
        _canManage = false;
        _confirmDelete = null;
        Toasts.ShowError(Localizer["Bios.Baseline.Error.NotAuthorized"]);
        return false;
    }

    /// <summary>
    /// _watch is null if disposal happens before OnInitializedAsync finishes registering the watch;
    /// OnInitializedAsync then stops the watch itself once it is registered.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The flag is set before stopping, so an OnInitializedAsync still pending can see it and
        // stop a watch that is registered later.
        _disposed = true;
        await BiosLive.StopAsync(_watch, Logger);
    }

    /// <summary>The dropdown's option index of the model whose catalog is open, or -1 when none.</summary>
    private int SelectedIndex()
    {
        // Linear search by vendor and model, since _models can be replaced by a reload and the
        // selection must be found by value.
        for (int i = 0; i < _models.Count; i++)
        {
            if (IsSelected(_models[i]))
            {
                return i;
            }
        }

        // -1 matches no option value, so the dropdown shows no selection.
        return -1;
    }

    /// <summary>
    /// The model dropdown's "browse this one instead": the options are the positions in
    /// <see cref="_models"/>, so the pick is parsed back to a position and looked up there.
    /// </summary>
    private async Task OnModelChosenAsync(ChangeEventArgs e)
    {
        // Values that cannot be parsed, or that fall outside _models, are ignored and the current
        // selection stays.
        if (int.TryParse(e.Value?.ToString(), out int index) && index >= 0 && index < _models.Count)
        {
            await SelectAsync(_models[index]);
        }
    }

    /// <summary>Close the detail card.</summary>
    private void Close()
    {
        // Clearing the entries and the search means a later selection starts with an unfiltered
        // list.
        _selected = null;
        _entries = [];
        _search = "";
    }

    /// <summary>
    /// Whether this model's catalog is the one in the detail card. Vendor participates because a
    /// catalog is resolved by the pair (<see cref="IBiosStore.GetCatalogAsync"/>), so two vendors
    /// can share a model string.
    /// </summary>
    private bool IsSelected(BiosModelSummary m) =>
        _selected != null && _selected.Vendor == m.Vendor && _selected.Model == m.Model;

    /// <summary>Open the catalog of a model in the detail card.</summary>
    private async Task SelectAsync(BiosModelSummary model)
    {
        // The selection and the cleared search are set before the catalog load, and _entries is
        // replaced only when the load returns.
        _selected = model;
        _search = "";
        // The catalog is loaded by the vendor and model pair, which is why IsSelected compares
        // both.
        _entries = await Store.GetCatalogAsync(model.Vendor, model.Model);
    }

    /// <summary>
    /// The settings shown for the selected model: every one when the search is empty, otherwise the
    /// ones whose setting name, display name, possible value, or path matches.
    /// </summary>
    private List<BiosCatalogEntry> Filtered()
    {
        // Surrounding whitespace is trimmed, so a query of only spaces counts as empty and shows
        // every entry.
        string query = _search.Trim();
        if (query.Length == 0)
        {
            // Both branches return a new list, so the render never iterates _entries itself.
            return [.. _entries];
        }

        // A case-insensitive substring match on any of the four fields keeps the entry; for
        // example "usb" matches a setting named UsbPorts or an entry whose possible values include
        // "USB Only".
        return [.. _entries.Where(e =>
            e.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (e.DisplayName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
            e.PossibleValues.Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
            (e.Path?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))];
    }
}
