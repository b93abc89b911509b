/*
 * Renders and runs a hand-built Blazor editor for one BIOS baseline: its name, vendor, model-match
 * pattern, description, enabled flag, and a dictionary of desired setting values. On
 * initialization it checks the view and manage grants, loads the baseline named by the route id if
 * there is one, then loads all models, all agent summaries and the catalog, withheld names and
 * fleet values of the chosen vendor. The page switches between the baseline form and a raw
 * attribute view. In the raw view, catalog entries of one model can be ticked into _desired and
 * given values. _desired is the state both views read and write, and changing the vendor clears
 * it. Saving checks the manage grant again and passes the form to the baseline service, then
 * either navigates back or shows the problem the service returns.
 */
using System.Globalization;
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
/// On the "new" route BaselineId stays null, which OnInitializedAsync treats as a baseline being
/// created. The guid constraint keeps any other text after baselines/ from reaching the edit route.
/// </summary>
[Authorize]
[Route("/policies/bios/baselines/new")]
[Route("/policies/bios/baselines/{BaselineId:guid}")]
public class BiosBaselineEditorPage : ComponentBase
{
    /// <summary>
    /// Route of the new-baseline editor, without a leading slash.
    /// </summary>
    internal const string NewPath = "policies/bios/baselines/new";

    /// <summary>
    /// Target of the breadcrumb link and of Back. It carries the query that selects the baselines
    /// view and has no leading slash, so NavigationManager resolves it against the app's base URI.
    /// </summary>
    private const string BaselinesUrl = "policies/bios?view=baselines";

    /// <summary>
    /// Builds the path in the same shape as the second route template, so the guid constraint
    /// accepts it and BaselineId receives the id.
    /// </summary>
    internal static string EditorPath(Guid id) => $"policies/bios/baselines/{id}";

    /// <summary>
    /// Null on the new route. When set, OnInitializedAsync loads that baseline, and SaveAsync
    /// passes the same value to the writer so the save targets it.
    /// </summary>
    [Parameter] public Guid? BaselineId { get; set; }

    [Inject] private ILogger<BiosBaselineEditorPage> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IModuleToasts Toasts { get; set; } = null!;
    /// <summary>
    /// The only service that writes. The two stores below are only read by this page.
    /// </summary>
    [Inject] private BiosBaselineService Writer { get; set; } = null!;

    [Inject] private IBiosBaselineStore Baselines { get; set; } = null!;
    [Inject] private IBiosStore Store { get; set; } = null!;

    private string _name = "";
    private string _description = "";
    private string _vendor = "";
    /// <summary>
    /// The model pattern the user types. BiosModelMatch.Matches tests it against model names to
    /// decide which agents the baseline reaches, which models the hint lists and which model the
    /// raw view opens on.
    /// </summary>
    private string _match = "";
    /// <summary>
    /// Filters only the raw view's rows. OpenRawAsync clears it every time the raw view opens.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// True for a new baseline. OnInitializedAsync overwrites it with the stored flag when editing.
    /// </summary>
    private bool _enabled = true;

    /// <summary>
    /// Setting name to desired value, the state both views edit and SaveAsync sends. Keys compare
    /// ordinally, so names that differ only in case are separate entries, although the managed
    /// table lists them in case-insensitive order.
    /// </summary>
    private Dictionary<string, string> _desired = new(StringComparer.Ordinal);
    /// <summary>
    /// Every model the store knows, across all vendors. Vendors and LoadVendorAsync derive the
    /// vendor list and the per-vendor subset from it.
    /// </summary>
    private IReadOnlyList<BiosModelSummary> _models = [];
    /// <summary>
    /// The subset of _models whose vendor equals _vendor ignoring case. It is rebuilt on every
    /// LoadVendorAsync, and when empty it disables the raw view and skips the catalog and withheld
    /// queries.
    /// </summary>
    private List<BiosModelSummary> _vendorModels = [];
    /// <summary>
    /// Catalog entries for every model of the current vendor. _rawEntries narrows them to one
    /// model, and EntryFor falls back to them.
    /// </summary>
    private IReadOnlyList<BiosCatalogEntry> _vendorCatalog = [];
    /// <summary>
    /// All agents, loaded once. MatchedAgents filters them again on each render as the vendor or
    /// pattern changes.
    /// </summary>
    private IReadOnlyList<BiosAgentSummary> _agents = [];

    /// <summary>
    /// Null until the view grant has been checked, so until then only the page title and an empty
    /// wrapper render. False shows only the permission alert.
    /// </summary>
    private bool? _allowed;
    /// <summary>
    /// Drives the disabled state of every input and whether the save button exists. SaveAsync can
    /// clear it when the grant has been lost.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// Set in the finally block of OnInitializedAsync, so the page renders even after an early
    /// return or a failed load.
    /// </summary>
    private bool _loaded;
    private bool _notFound;
    /// <summary>
    /// Guards SaveAsync against a second click while a save is running, and feeds the save button's
    /// loading state.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Chooses between RenderRaw and RenderBaseline inside the same page; the URL does not change.
    /// </summary>
    private bool _raw;
    private bool _managedOnly;
    /// <summary>
    /// The model whose catalog rows and fleet values are shown. It is empty when the vendor has no
    /// models, and then no fleet values are fetched.
    /// </summary>
    private string _rawModel = "";
    /// <summary>
    /// Entries of _vendorCatalog whose model equals _rawModel ignoring case. RawRows filters and
    /// sorts these, and EntryFor checks them first.
    /// </summary>
    private List<BiosCatalogEntry> _rawEntries = [];

    /// <summary>
    /// Per setting name, the fleet values reported for _rawModel. FleetValue shows the first entry
    /// as the headline, and Tick takes the first non-redacted value as the default.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<BiosFleetValue>> _fleetValues =
        new Dictionary<string, IReadOnlyList<BiosFleetValue>>();

    /// <summary>
    /// Setting names the store reports as withheld for the vendor. Such settings get a chip and
    /// cannot be ticked.
    /// </summary>
    private IReadOnlySet<string> _withheld = new HashSet<string>();
    /// <summary>
    /// Shown as an alert under the managed card. Because the empty-catalog branch requires it to be
    /// null, a failed load still renders the full form so the error is visible.
    /// </summary>
    private string? _formError;
    /// <summary>
    /// The stored baseline when editing. It supplies the title and the saved-by subtitle and stays
    /// null for a new one.
    /// </summary>
    private BiosBaseline? _existing;

    private string Title => _existing?.Name ?? Localizer["Bios.Editor.NewTitle"];

    /// <summary>
    /// The matched-agent count is both handed to BiosDisplay.CountKey with the key and passed as a
    /// format argument. In the custom date format, "/" and ":" become the current culture's date
    /// and time separators.
    /// </summary>
    private string Subtitle => _existing is not { } b
        ? Localizer["Bios.Editor.NotSaved"]
        : Localizer.Get(BiosDisplay.CountKey("Bios.Editor.SavedSub", MatchedAgents().Count),
            b.UpdatedAt.ToString("yyyy/MM/dd HH:mm:ss"), b.UpdatedBy, MatchedAgents().Count);

    /// <summary>
    /// Renders only the first state that applies: no view grant, baseline not found, loaded with no
    /// baseline, no models and no error (empty catalog notice), or the full editor. Before loading
    /// ends only the title and an empty div appear. Each branch uses its own literal sequence
    /// numbers, so the renderer can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Title);
            title.AddContent(3, " - Obmelor");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-section bios-editor");
        builder.AddAttribute(6, "data-testid", "bios-baseline-editor");

        // Compared with false on purpose, so the still-null state shows nothing rather than the
        // permission alert.
        if (_allowed == false)
        {
            Alert(builder, 10, "warning", "alert", "bios-editor-no-permission", Localizer["Bios.Baseline.Error.NotAuthorized"]);
        }
        else if (_notFound)
        {
            Alert(builder, 20, "warning", "alert", "bios-editor-not-found", Localizer["Bios.Baseline.Error.NotFound"]);
            BackButton(builder, 30);
        }
        else if (_loaded && _existing is null && _models.Count == 0 && _formError is null)
        {
            Alert(builder, 40, "info", "status", "bios-editor-empty", Localizer["Bios.Editor.EmptyCatalog"]);
            BackButton(builder, 50);
        }
        else if (_loaded)
        {
            // The header comes first in both views. It swaps its title and back action when _raw
            // is set.
            RenderHeader(builder);
            if (_raw)
            {
                RenderRaw(builder);
            }
            else
            {
                RenderBaseline(builder);
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq to seq+4, so callers space their sequence bases at least five
    /// apart (for example Alert at 20, then BackButton at 30).
    /// </summary>
    private static void Alert(RenderTreeBuilder builder, int seq, string kind, string role, string testId, string? text)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "settings-alert " + kind);
        builder.AddAttribute(seq + 2, "role", role);
        builder.AddAttribute(seq + 3, "data-testid", testId);
        builder.AddContent(seq + 4, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq to seq+3, which is why consecutive calls step by four (13, then
    /// 17). A null class or test id is passed to AddAttribute, and Blazor leaves a null-valued
    /// attribute out.
    /// </summary>
    private static void Text(RenderTreeBuilder builder, int seq, string element, string? cssClass, string? testId, string? content)
    {
        builder.OpenElement(seq, element);
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "data-testid", testId);
        builder.AddContent(seq + 3, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the friendly name when there is one, with the raw name beneath it. Otherwise the raw
    /// name stands alone. Uses sequence numbers seq to seq+7.
    /// </summary>
    private static void NameLines(RenderTreeBuilder builder, int seq, string name, string? friendly)
    {
        Text(builder, seq, "div", "bios-name", null, friendly ?? name);
        if (friendly is not null)
        {
            Text(builder, seq + 4, "div", "bios-raw", "bios-raw-name", name);
        }
    }

    /// <summary>
    /// Title at seq+2 and subtitle at seq+6 follow Text's four-number spacing, so the whole heading
    /// occupies seq to seq+9.
    /// </summary>
    private static void CardHeading(RenderTreeBuilder builder, int seq, string titleClass, string? titleTestId, string? title, string? subTestId, string? sub)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "bios-card-heading");
        Text(builder, seq + 2, "h4", titleClass, titleTestId, title);
        Text(builder, seq + 6, "p", "bios-card-sub", subTestId, sub);
        builder.CloseElement();
    }

    /// <summary>
    /// Used by the not-found and empty-catalog states. Its click leaves the page through Back.
    /// </summary>
    private void BackButton(RenderTreeBuilder builder, int seq)
    {
        builder.OpenComponent<ActionButton>(seq);
        builder.AddComponentParameter(seq + 1, "Type", ActionButtonType.Back);
        builder.AddComponentParameter(seq + 2, "data-testid", "bios-editor-back");
        builder.AddComponentParameter(seq + 3, "OnClick", EventCallback.Factory.Create(this, Back));
        builder.CloseComponent();
    }

    /// <summary>
    /// Updates on every keystroke through oninput. Because the callback targets this component, it
    /// re-renders after each change, which keeps MatchHint current while typing. Uses sequence
    /// numbers seq to seq+8, so callers leave gaps (27 to 40, 63 to 80). A false "disabled" is
    /// omitted from the element.
    /// </summary>
    private void TextInput(RenderTreeBuilder builder, int seq, string cssClass, string testId, string value, Action<string> set,
        string? placeholder = null, string? list = null, int maxLength = 200)
    {
        builder.OpenElement(seq, "input");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "data-testid", testId);
        builder.AddAttribute(seq + 3, "list", list);
        builder.AddAttribute(seq + 4, "maxlength", maxLength);
        builder.AddAttribute(seq + 5, "disabled", !_canManage);
        builder.AddAttribute(seq + 6, "placeholder", placeholder);
        builder.AddAttribute(seq + 7, "value", value);
        builder.AddAttribute(seq + 8, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString() ?? string.Empty)));
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // In raw mode the page heading names the raw view instead of the baseline.
        string heading = _raw ? Localizer["Bios.Raw.Title"] : Title;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bios-crumb");
        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", "bios-link");
        builder.AddAttribute(4, "href", BaselinesUrl);
        builder.AddContent(5, Localizer["Bios.Editor.Crumb"]);
        builder.CloseElement();
        builder.AddContent(6, " / ");
        builder.AddContent(7, heading);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "bios-titlebar");
        builder.OpenElement(12, "div");
        Text(builder, 13, "h3", "bios-page-title", "bios-editor-title", heading);
        Text(builder, 17, "p", "bios-muted", "bios-editor-sub", Subtitle);
        builder.CloseElement();
        builder.OpenComponent<ActionButton>(30);
        builder.AddComponentParameter(31, "Type", ActionButtonType.Back);
        builder.AddComponentParameter(32, "Size", "icon");
        builder.AddComponentParameter(33, "data-testid", "bios-editor-back");
        builder.AddComponentParameter(34, "Tooltip", Localizer[_raw ? "Bios.Raw.BackTooltip" : "Bios.Editor.BackTooltip"]);
        // In raw mode the header's back button returns to the form without navigating. Otherwise
        // it leaves the page.
        builder.AddComponentParameter(35, "OnClick", _raw
            ? EventCallback.Factory.Create(this, CloseRaw)
            : EventCallback.Factory.Create(this, Back));
        builder.CloseComponent();
        builder.CloseElement();

        if (!_canManage)
        {
            // Without the manage grant the whole editor stays visible but read-only.
            Alert(builder, 40, "info", "status", "bios-editor-readonly", Localizer["Bios.Editor.ReadOnly"]);
        }
    }

    /// <summary>
    /// Builds the baseline card with its fields, the managed-settings card with its table and
    /// catalog note, any form error, and the cancel and save actions.
    /// </summary>
    private void RenderBaseline(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bios-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bios-card-head");
        CardHeading(builder, 4, "bios-card-title", null, Localizer["Bios.Editor.BaselineTitle"], null, Localizer["Bios.Editor.BaselineSub"]);
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "bios-card-body");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "bios-fields");

        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "bios-field");
        builder.AddContent(26, Localizer["Bios.Editor.Name"]);
        TextInput(builder, 27, "form-control", "bios-editor-name", _name, v => _name = v,
            placeholder: Localizer["Bios.Editor.NamePlaceholder"]);
        builder.CloseElement();

        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "bios-field");
        builder.AddContent(42, Localizer["Bios.Editor.Vendor"]);
        builder.OpenElement(43, "select");
        builder.AddAttribute(44, "class", "form-control");
        builder.AddAttribute(45, "data-testid", "bios-editor-vendor");
        builder.AddAttribute(46, "disabled", !_canManage);
        // Sets the selected option from _vendor. Vendors always includes a non-empty _vendor, so
        // the value has an option to match.
        builder.AddAttribute(47, "value", _vendor);
        // A vendor change clears _desired and reloads the vendor's catalog, withheld names and
        // fleet values.
        builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnVendorAsync));
        foreach (string vendor in Vendors())
        {
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", vendor);
            builder.AddContent(51, vendor);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "class", "bios-field");
        builder.AddContent(62, Localizer["Bios.Editor.ModelMatch"]);
        // The datalist below offers the current vendor's model names as suggestions. Any pattern
        // can still be typed.
        TextInput(builder, 63, "form-control bios-mono", "bios-editor-match", _match, v => _match = v,
            list: "bios-editor-models");
        builder.OpenElement(80, "datalist");
        builder.AddAttribute(81, "id", "bios-editor-models");
        foreach (var model in _vendorModels)
        {
            builder.OpenElement(82, "option");
            builder.AddAttribute(83, "value", model.Model);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The hint is rebuilt on every render, so the matched-agent count follows the typed
        // pattern.
        builder.AddContent(84, MatchHint());
        builder.CloseElement();

        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "class", "bios-field");
        builder.AddContent(92, Localizer["Bios.Editor.Description"]);
        TextInput(builder, 93, "form-control", "bios-editor-description", _description, v => _description = v,
            maxLength: 500);
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "bios-field bios-field-check");
        builder.OpenElement(112, "label");
        builder.AddAttribute(113, "class", "bios-checkline");
        builder.OpenElement(114, "input");
        builder.AddAttribute(115, "type", "checkbox");
        builder.AddAttribute(116, "class", "bios-cb");
        builder.AddAttribute(117, "data-testid", "bios-editor-enabled");
        builder.AddAttribute(118, "checked", _enabled);
        builder.AddAttribute(119, "disabled", !_canManage);
        // The checkbox's change event carries a bool, so only a true value enables the baseline.
        builder.AddAttribute(120, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _enabled = e.Value is true));
        builder.CloseElement();
        builder.OpenElement(121, "span");
        Text(builder, 122, "b", null, null, Localizer["Bios.Editor.Enabled"]);
        builder.AddMarkupContent(126, "<br>");
        Text(builder, 127, "span", "bios-muted bios-normal", null, Localizer["Bios.Editor.EnabledHint"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "bios-card");
        builder.AddAttribute(202, "data-testid", "bios-editor-managed-card");
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "bios-card-head");
        CardHeading(builder, 205, "bios-card-title", null, Localizer["Bios.Editor.ManagedTitle"], "bios-editor-managed-sub", ManagedSub());
        builder.OpenComponent<ActionButton>(220);
        builder.AddComponentParameter(221, "Type", ActionButtonType.Edit);
        builder.AddComponentParameter(222, "CustomLabel", Localizer["Bios.Editor.EditAttributes"]);
        builder.AddComponentParameter(223, "data-testid", "bios-editor-edit-attributes");
        // The raw view needs at least one catalog model of the vendor, so the button is disabled
        // without one.
        builder.AddComponentParameter(224, "Disabled", _vendorModels.Count == 0);
        builder.AddComponentParameter(225, "OnClick", EventCallback.Factory.Create(this, OpenRawAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "bios-tablewrap");
        builder.OpenElement(232, "table");
        builder.AddAttribute(233, "class", "data-table bios-table");
        builder.AddAttribute(234, "data-testid", "bios-editor-managed");
        builder.OpenElement(235, "thead");
        builder.OpenElement(236, "tr");
        foreach (string column in new[] { "Bios.Column.Attribute", "Bios.Column.Desired", "Bios.Column.LegalValues", "Bios.Column.FleetValue" })
        {
            Text(builder, 237, "th", null, null, Localizer[column]);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(250, "tbody");
        // With no desired settings, the placeholder row is the only row, because the loop below
        // has nothing to iterate.
        if (_desired.Count == 0)
        {
            builder.OpenElement(251, "tr");
            builder.OpenElement(252, "td");
            builder.AddAttribute(253, "colspan", "4");
            builder.AddAttribute(254, "class", "bios-muted");
            builder.AddAttribute(255, "data-testid", "bios-editor-managed-empty");
            builder.AddContent(256, Localizer["Bios.Editor.NoAttributes"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        // Rows are sorted case-insensitively by setting name and deconstructed from the
        // dictionary's key/value pairs.
        foreach (var (name, value) in _desired.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase))
        {
            // May be null when no catalog entry of the vendor has this name, for example after the
            // catalog changed under a saved baseline.
            var entry = EntryFor(name);
            string? friendly = BiosDisplay.Friendly(name, entry?.DisplayName);

            builder.OpenElement(260, "tr");
            builder.AddAttribute(261, "data-testid", "bios-editor-managed-row");
            builder.AddAttribute(262, "data-setting", name);
            builder.OpenElement(263, "td");
            NameLines(builder, 264, name, friendly);
            builder.CloseElement();

            builder.OpenElement(272, "td");
            Text(builder, 273, "span", "bios-val bios-strong", null, value);
            builder.CloseElement();

            builder.OpenElement(280, "td");
            builder.AddAttribute(281, "class", "bios-legal");
            if (entry is null)
            {
                Text(builder, 282, "span", "bios-muted", null, Localizer["Bios.Editor.NotInCatalog"]);
            }
            else
            {
                // The localizer is passed as a key-to-text function, so BiosDisplay can build
                // localized lines for the entry's type and bounds.
                foreach (string line in BiosDisplay.LegalLines(entry.Type, entry.PossibleValues, entry.MinLength, entry.MaxLength,
                             entry.LowerBound, entry.UpperBound, k => Localizer[k]))
                {
                    Text(builder, 286, "div", null, null, line);
                }
            }
            builder.CloseElement();

            builder.OpenElement(290, "td");
            // Fleet values are those of _rawModel, so this column follows the model last selected
            // in the raw view, not every model the pattern covers.
            builder.AddContent(291, FleetValue(name));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "bios-card-body");
        Text(builder, 302, "p", "bios-muted", "bios-editor-catalog-note", CatalogNote());
        builder.CloseElement();
        builder.CloseElement();

        if (_formError is not null)
        {
            Alert(builder, 310, "warning", "alert", "bios-editor-error", _formError);
        }

        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "bios-actions");
        builder.OpenComponent<ActionButton>(322);
        builder.AddComponentParameter(323, "Type", ActionButtonType.Cancel);
        builder.AddComponentParameter(324, "data-testid", "bios-editor-cancel");
        builder.AddComponentParameter(325, "OnClick", EventCallback.Factory.Create(this, Back));
        builder.CloseComponent();
        // Cancel is always offered; save exists only with the manage grant.
        if (_canManage)
        {
            builder.OpenComponent<ActionButton>(326);
            builder.AddComponentParameter(327, "Type", ActionButtonType.Save);
            builder.AddComponentParameter(328, "data-testid", "bios-editor-save");
            builder.AddComponentParameter(329, "IsLoading", _saving);
            builder.AddComponentParameter(330, "OnClick", EventCallback.Factory.Create(this, SaveAsync));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the raw attribute view for one model: a model picker, a search box, a managed-only
    /// filter, a count, the table of catalog rows and a done button that returns to the form.
    /// </summary>
    private void RenderRaw(RenderTreeBuilder builder)
    {
        // Computed once per render and reused for both the table and the "showing n of m" count,
        // so the two agree.
        var rows = RawRows();

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "bios-card");
        builder.AddAttribute(2, "data-testid", "bios-raw");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bios-card-head");
        // The subtitle reports the vendor, the total entry count for the model and when the model
        // was last seen, or a dash when unknown.
        CardHeading(builder, 5, "bios-card-title bios-mono", "bios-raw-title", _rawModel, null,
            Localizer.Get(BiosDisplay.CountKey("Bios.Raw.Sub", _rawEntries.Count), _vendor, _rawEntries.Count, RawLastSeen()));
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "bios-card-body");
        Text(builder, 22, "p", "bios-muted", null, Localizer["Bios.Raw.Intro"]);

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "bios-toolbar");
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "class", "form-control bios-select");
        builder.AddAttribute(34, "data-testid", "bios-raw-model");
        builder.AddAttribute(35, "aria-label", Localizer["Bios.Catalog.ModelSelect"]);
        builder.AddAttribute(36, "value", _rawModel);
        // Picking another model reloads its catalog rows and fleet values but leaves _desired
        // unchanged.
        builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRawModelAsync));
        foreach (var model in _vendorModels)
        {
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", model.Model);
            builder.AddContent(40, $"{model.Vendor} · {model.Model}");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "search");
        builder.AddAttribute(52, "class", "form-control bios-search");
        builder.AddAttribute(53, "data-testid", "bios-raw-search");
        builder.AddAttribute(54, "placeholder", Localizer["Bios.Catalog.Search"]);
        builder.AddAttribute(55, "aria-label", Localizer["Bios.Catalog.Search"]);
        // Two-way binding written by hand, as @bind:event="oninput" would generate: the binder
        // assigns _search on every keystroke, and SetUpdatesAttributeName tells the renderer that
        // the event updates "value".
        builder.AddAttribute(56, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(57, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "class", "bios-checkline");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "checkbox");
        builder.AddAttribute(64, "class", "bios-cb");
        builder.AddAttribute(65, "data-testid", "bios-raw-managed-only");
        // The same two-way binding pattern for a checkbox, tracking the "checked" attribute.
        builder.AddAttribute(66, "checked", BindConverter.FormatValue(_managedOnly));
        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, value => _managedOnly = value, _managedOnly));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(68, Localizer["Bios.Raw.ManagedOnly"]);
        builder.CloseElement();

        // Compares the filtered row count with all entries of the model.
        Text(builder, 70, "span", "bios-meta", "bios-raw-count", Localizer.Get("Bios.Catalog.Showing", rows.Count, _rawEntries.Count));
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "bios-scrollbox");
        builder.OpenElement(82, "table");
        builder.AddAttribute(83, "class", "data-table bios-table");
        builder.AddAttribute(84, "data-testid", "bios-raw-table");
        builder.OpenElement(85, "thead");
        builder.OpenElement(86, "tr");
        builder.OpenElement(87, "th");
        builder.AddAttribute(88, "class", "bios-tick");
        Text(builder, 89, "span", "visually-hidden", null, Localizer["Bios.Raw.Managed"]);
        builder.CloseElement();
        Text(builder, 93, "th", null, null, Localizer["Bios.Column.Attribute"]);
        Text(builder, 97, "th", "bios-col-desired", null, Localizer["Bios.Column.Desired"]);
        Text(builder, 101, "th", null, null, Localizer["Bios.Column.FleetValue"]);
        Text(builder, 105, "th", null, null, Localizer["Bios.Column.Flags"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "tbody");
        foreach (var entry in rows)
        {
            RenderRawRow(builder, entry);
        }
        // Shown when search or the managed-only filter removes every row, or when the model has no
        // entries.
        if (rows.Count == 0)
        {
            builder.OpenElement(111, "tr");
            builder.OpenElement(112, "td");
            builder.AddAttribute(113, "colspan", "5");
            builder.AddAttribute(114, "class", "bios-muted");
            builder.AddContent(115, Localizer["Bios.Raw.NoMatch"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        Text(builder, 120, "p", "bios-muted bios-note", null, Localizer["Bios.Raw.Note"]);

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "bios-actions");
        builder.OpenComponent<ActionButton>(132);
        builder.AddComponentParameter(133, "Type", ActionButtonType.Back);
        builder.AddComponentParameter(134, "CustomLabel", Localizer["Bios.Raw.Done"]);
        builder.AddComponentParameter(135, "data-testid", "bios-raw-done");
        builder.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create(this, CloseRaw));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one catalog entry: the manage tick, name and path, desired-value control with the
    /// catalog default, fleet value, and flag chips.
    /// </summary>
    private void RenderRawRow(RenderTreeBuilder builder, BiosCatalogEntry e)
    {
        // want holds the desired value only when the setting is already in _desired.
        bool managed = _desired.TryGetValue(e.Name, out var want);
        // Read-only, withheld, unsupported-type or value-less enumeration entries are locked. The
        // tick stays visible but disabled.
        bool locked = !Manageable(e);
        string? friendly = BiosDisplay.Friendly(e.Name, e.DisplayName);

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "data-testid", "bios-raw-row");
        builder.AddAttribute(2, "data-setting", e.Name);
        builder.AddAttribute(3, "class", locked ? "bios-locked" : null);
        // Keyed by setting name, so rows keep their identity as search, filtering and sorting
        // reorder them. Names must be unique within one model's entries, since the renderer
        // rejects duplicate keys under one parent.
        builder.SetKey(e.Name);

        builder.OpenElement(4, "td");
        builder.AddAttribute(5, "class", "bios-tick");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "checkbox");
        builder.AddAttribute(8, "class", "bios-cb");
        builder.AddAttribute(9, "data-testid", "bios-raw-tick");
        builder.AddAttribute(10, "checked", managed);
        builder.AddAttribute(11, "disabled", locked || !_canManage);
        builder.AddAttribute(12, "aria-label", Localizer.Get("Bios.Raw.ManageLabel", e.Name));
        // The checkbox passes a bool, so ev.Value is true means ticked. Tick adds or removes the
        // setting.
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ev => Tick(e, ev.Value is true)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "td");
        NameLines(builder, 21, e.Name, friendly);
        if (!string.IsNullOrEmpty(e.Path))
        {
            Text(builder, 30, "div", "bios-sub bios-mono", null, e.Path);
        }
        builder.CloseElement();

        builder.OpenElement(40, "td");
        // An unticked row gets a disabled, empty control. The control is editable only when the
        // row is ticked, unlocked and the user can manage.
        builder.AddContent(41, DesiredControl(e, managed ? want : null, managed && !locked && _canManage));
        if (e.DefaultValue is { } defaultValue)
        {
            Text(builder, 42, "div", "bios-sub bios-mono", "bios-raw-default", Localizer.Get("Bios.Raw.Default", defaultValue));
        }
        builder.CloseElement();

        builder.OpenElement(50, "td");
        builder.AddContent(51, FleetValue(e.Name));
        builder.CloseElement();

        builder.OpenElement(60, "td");
        if (e.IsReadOnly)
        {
            Text(builder, 61, "span", "bios-chip", null, Localizer["Bios.Flag.ReadOnly"]);
        }
        if (e.RequiresPhysicalPresence)
        {
            Text(builder, 65, "span", "bios-chip", null, Localizer["Bios.Flag.PhysicalPresence"]);
        }
        // A withheld setting is flagged here and, through Manageable, locked too.
        if (IsWithheld(e.Name))
        {
            Text(builder, 69, "span", "bios-chip", "bios-raw-withheld", Localizer["Bios.Flag.Withheld"]);
        }
        if (e.Type == BiosSettingType.OrderedList)
        {
            Text(builder, 73, "span", "bios-chip", null, Localizer["Bios.Flag.OrderedList"]);
        }
        // An entry is compared against its model's last-seen time, so a setting missing from the
        // model's latest report can be marked stale.
        if (BiosDisplay.IsStale(e.LastSeen, RawLastSeenAt()))
        {
            Text(builder, 77, "span", "bios-chip", null, Localizer["Bios.Flag.Stale"]);
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs in order: view grant, manage grant, existing baseline, models, default vendor, agents,
    /// vendor data. Each early return and any failure still reach the finally block, which marks
    /// the page loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Without the view grant nothing else is loaded, and the render shows only the
            // permission alert.
            _allowed = await BiosAccess.HasAsync(Authorization, AuthState, "bios.view");
            if (_allowed != true)
            {
                return;
            }
            _canManage = await BiosAccess.CanManageAsync(Authorization, AuthState);

            // Only the edit route loads a baseline. A missing one stops loading here, and the page
            // shows the not-found state.
            if (BaselineId is { } id)
            {
                var existing = await Baselines.GetAsync(id);
                if (existing is null)
                {
                    _notFound = true;
                    return;
                }
                _existing = existing;
                (_name, _description, _vendor, _match, _enabled) =
                    (existing.Name, existing.Description ?? "", existing.Vendor, existing.ModelMatch, existing.Enabled);
                // The settings are copied into a new dictionary with the ordinal comparer, so
                // edits do not touch the loaded baseline's own collection.
                _desired = new Dictionary<string, string>(existing.Settings, StringComparer.Ordinal);
            }

            _models = await Store.GetModelsAsync();
            if (_existing is null)
            {
                // A new baseline starts on the first model's vendor, or on an empty vendor when
                // there are no models.
                _vendor = _models.FirstOrDefault()?.Vendor ?? "";
            }

            // All agents, unfiltered: used to infer which models the current match
            // targets and to count exactly which agents a baseline reaches.
            _agents = await Store.GetAgentSummariesAsync(null);
            // Needs _models, _vendor and _match set first, because it filters by vendor and picks
            // the raw model from the pattern.
            await LoadVendorAsync();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged; the user sees a localized load error.
            Logger.LogWarning("BIOS baseline editor load failed ({Error})", ex.GetType().Name);
            _formError = Localizer["Bios.Baseline.Error.LoadFailed"];
        }
        finally
        {
            _loaded = true;
        }
    }

    /// <summary>
    /// Adds the current vendor even when no model carries it, so an existing baseline keeps its
    /// vendor selectable. Empty names are dropped, and duplicates differing only in case keep their
    /// first spelling. For example, models "Acme", "acme" and "Zed" with _vendor "" give "Acme" and
    /// "Zed".
    /// </summary>
    private IEnumerable<string> Vendors() => _models
        .Select(m => m.Vendor)
        .Append(_vendor)
        .Where(v => v.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the catalog, the withheld setting names and the fleet value histogram
    /// for the vendor being edited.
    /// </summary>
    private async Task LoadVendorAsync()
    {
        // The catalog and withheld names are fetched only when the vendor has models; otherwise
        // both are emptied without a store call.
        _vendorModels = _models
            .Where(m => string.Equals(m.Vendor, _vendor, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _vendorCatalog = _vendorModels.Count == 0
            ? []
            : await Store.GetCatalogAsync(_vendor, null);
        _withheld = _vendorModels.Count == 0
            ? new HashSet<string>()
            : await Store.GetWithheldNamesAsync(_vendor);

        // Opens on the first model the pattern matches, else on the first model of the vendor. For
        // example, the pattern "B*" over models A1 and B2 selects B2, and a pattern matching
        // neither selects A1.
        var model = _vendorModels.FirstOrDefault(m => BiosModelMatch.Matches(_match, m.Model))
                    ?? _vendorModels.FirstOrDefault();
        // An empty model name is passed when the vendor has no models, which clears the rows and
        // the fleet values.
        await SelectRawModelAsync(model?.Model ?? "");
    }

    private async Task SelectRawModelAsync(string model)
    {
        _rawModel = model;
        _rawEntries = _vendorCatalog.Where(c => string.Equals(c.Model, model, StringComparison.OrdinalIgnoreCase)).ToList();
        // With no model selected the store is not asked, and an empty map replaces the previous
        // fleet values.
        _fleetValues = model.Length == 0
            ? new Dictionary<string, IReadOnlyList<BiosFleetValue>>()
            : await Store.GetFleetValuesAsync(_vendor, model);
    }

    /// <summary>
    /// Reselecting the same vendor does nothing. The comparison is ordinal, so a change in letter
    /// case alone counts as a new vendor.
    /// </summary>
    private async Task OnVendorAsync(ChangeEventArgs e)
    {
        var vendor = e.Value?.ToString() ?? "";
        if (string.Equals(vendor, _vendor, StringComparison.Ordinal))
        {
            return;
        }
        _vendor = vendor;
        // A vendor change discards every desired value, and switching back does not restore them.
        _desired = new(StringComparer.Ordinal);

        await LoadVendorAsync();
    }

    private async Task OnRawModelAsync(ChangeEventArgs e)
    {
        await SelectRawModelAsync(e.Value?.ToString() ?? "");
    }

    private async Task OpenRawAsync()
    {
        // If the pattern covers a vendor model other than the one shown, the raw view opens on
        // that model. If nothing matches, it keeps the current one.
        var concrete = _vendorModels.FirstOrDefault(m => BiosModelMatch.Matches(_match, m.Model));
        if (concrete is not null && !string.Equals(concrete.Model, _rawModel, StringComparison.OrdinalIgnoreCase))
        {
            await SelectRawModelAsync(concrete.Model);
        }

        // Search restarts empty on each opening; the managed-only filter keeps its last state.
        _search = "";
        _raw = true;
    }

    private void CloseRaw()
    {
        _raw = false;
    }

    private void Back()
    {
        // Leaves the editor without saving. Any unsaved edits are dropped.
        Nav.NavigateTo(BaselinesUrl);
    }

    /// <summary>
    /// Counts only agents with Supported status whose vendor equals _vendor ignoring case and whose
    /// model the pattern matches. The pattern is used untrimmed here.
    /// </summary>
    private List<BiosAgentSummary> MatchedAgents() => _agents
        .Where(a => a.Status == BiosReportStatus.Supported
                    && string.Equals(a.Vendor, _vendor, StringComparison.OrdinalIgnoreCase)
                    && BiosModelMatch.Matches(_match, a.Model))
        .ToList();

    /// <summary>
    /// Resolves what the typed pattern selects: zero matched agents draws a warning,
    /// with a suggested pattern when a known model contains the typed text. Otherwise,
    /// the number of agents that would be checked and the resolved models.
    /// </summary>
    private RenderFragment MatchHint() => builder =>
    {
        // The hint tests models against the trimmed pattern; an empty one shows general help
        // instead of a count.
        string q = _match.Trim();
        if (q.Length == 0)
        {
            Text(builder, 0, "div", "bios-hint", "bios-editor-match-hint", Localizer["Bios.Editor.MatchHelp"]);
            return;
        }

        var agents = MatchedAgents();
        var models = _vendorModels
            .Where(m => BiosModelMatch.Matches(q, m.Model))
            .Select(m => m.Model).ToList();

        if (agents.Count == 0)
        {
            // Trailing asterisks are stripped to get the typed stem. The first vendor model
            // containing the stem after its first character becomes the suggestion.
            string stem = q.TrimEnd('*');
            var nearby = _vendorModels.Select(m => m.Model)
                .FirstOrDefault(m => stem.Length > 0
                                     && m.IndexOf(stem, StringComparison.OrdinalIgnoreCase) > 0);
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "bios-hint bios-hint-warn");
            builder.AddAttribute(12, "data-testid", "bios-editor-match-hint");
            builder.AddAttribute(13, "data-matches", "0");
            builder.AddContent(14, Localizer["Bios.Editor.MatchesZero"]);
            if (nearby is not null)
            {
                // The suggestion keeps the model's text up to the end of the stem and adds "*".
                // For example, model "XY-R740" with stem "R74" found at index 3 gives "XY-R74*".
                string suggestion = nearby[..(nearby.IndexOf(stem, StringComparison.OrdinalIgnoreCase) + stem.Length)] + "*";
                Text(builder, 15, "span", null, null, Localizer.Get("Bios.Editor.DidYouMean", nearby, suggestion));
            }
            builder.CloseElement();
            return;
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "bios-hint");
        builder.AddAttribute(22, "data-testid", "bios-editor-match-hint");
        // Exposes the agent count as an attribute next to the localized text.
        builder.AddAttribute(23, "data-matches", agents.Count);
        builder.AddContent(24, Localizer.Get(BiosDisplay.CountKey("Bios.Editor.MatchesAgents", agents.Count), agents.Count));
        builder.AddMarkupContent(25, " · ");
        // Lists the vendor models the trimmed pattern matches, which can differ from the models
        // the counted agents report.
        Text(builder, 26, "span", "bios-mono", null, string.Join(", ", models));
        builder.CloseElement();
    };

    /// <summary>
    /// Uses the raw model's name when the vendor has a catalog, and the vendor's name when it has
    /// none.
    /// </summary>
    private string ManagedSub() => _vendorModels.Count == 0
        ? Localizer.Get(BiosDisplay.CountKey("Bios.Editor.ManagedSubNoCatalog", _desired.Count), _desired.Count, _vendor)
        : Localizer.Get(BiosDisplay.CountKey("Bios.Editor.ManagedSub", _desired.Count), _desired.Count, _rawModel);

    /// <summary>
    /// Reports how many entries the selected model has and when it was last seen, or says the
    /// vendor has no catalog.
    /// </summary>
    private string CatalogNote() => _vendorModels.Count == 0
        ? Localizer.Get("Bios.Editor.NoCatalog", _vendor)
        : Localizer.Get(BiosDisplay.CountKey("Bios.Editor.CatalogNote", _rawEntries.Count), _rawEntries.Count, _rawModel, RawLastSeen());

    /// <summary>
    /// The catalog definition shown for a setting: the one parsed for the selected
    /// model, else one for a vendor model this match covers, else any copy at all.
    /// </summary>
    private BiosCatalogEntry? EntryFor(string name) =>
        _rawEntries.FirstOrDefault(e => e.Name == name)
        ?? _vendorCatalog.FirstOrDefault(e => e.Name == name && BiosModelMatch.Matches(_match, e.Model))
        ?? _vendorCatalog.FirstOrDefault(e => e.Name == name);

    /// <summary>
    /// Shows the first fleet entry as the headline with its agent count, and only counts the rest.
    /// For example, three entries show the first value and "2 other" values.
    /// </summary>
    private RenderFragment FleetValue(string name) => builder =>
    {
        if (!_fleetValues.TryGetValue(name, out var values) || values.Count == 0)
        {
            // A dash when the current model has no fleet report for this setting.
            builder.AddMarkupContent(0, "<span class=\"bios-muted\">—</span>");
            return;
        }
        var top = values[0];
        // A redacted value shows a localized label rather than the value, and an empty value shows
        // its own label.
        Text(builder, 1, "span", "bios-val", "bios-fleet-value",
            top.IsRedacted ? Localizer["Bios.Value.Redacted"] : string.IsNullOrEmpty(top.Value) ? Localizer["Bios.Value.Empty"] : top.Value);
        string others = values.Count > 1
            ? " · " + Localizer.Get(BiosDisplay.CountKey("Bios.Editor.FleetOther", values.Count - 1), values.Count - 1)
            : "";
        Text(builder, 5, "div", "bios-sub", null,
            Localizer.Get(BiosDisplay.CountKey("Bios.Editor.FleetAgents", top.Agents), top.Agents) + others);
    };

    private bool IsWithheld(string name) => _withheld.Contains(name);

    /// <summary>
    /// Whether the checkbox may be offered: the setting is writable, not withheld by
    /// the agent, of a simple type, and, for an enumeration, lists its values.
    /// </summary>
    private bool Manageable(BiosCatalogEntry e) =>
        !e.IsReadOnly
        && !IsWithheld(e.Name)
        && e.Type is BiosSettingType.String or BiosSettingType.Integer or BiosSettingType.Enumeration
        && (e.Type != BiosSettingType.Enumeration || e.PossibleValues.Count > 0);

    /// <summary>
    /// Returns DateTime.MinValue when no vendor model has the selected name, which RawLastSeen
    /// turns into a dash.
    /// </summary>
    private DateTime RawLastSeenAt() =>
        _vendorModels.FirstOrDefault(m => string.Equals(m.Model, _rawModel, StringComparison.OrdinalIgnoreCase))
            ?.LastSeen ?? DateTime.MinValue;

    private string RawLastSeen() =>
        RawLastSeenAt() is { } at && at != DateTime.MinValue
            ? at.ToString("yyyy/MM/dd HH:mm:ss")
            : "—";

    /// <summary>
    /// Applies the managed-only filter, then the trimmed search against name, display name and
    /// path, all ignoring case. For example, "boot" keeps an entry whose path contains "Boot" even
    /// if its name does not.
    /// </summary>
    private List<BiosCatalogEntry> RawRows()
    {
        string q = _search.Trim();
        var rows = _rawEntries
            .Where(e => !_managedOnly || _desired.ContainsKey(e.Name))
            .Where(e => q.Length == 0
                        || e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (e.DisplayName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                        || (e.Path?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        // Managed settings first, then by name.
        return rows
            .OrderByDescending(e => _desired.ContainsKey(e.Name))
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Ticks or unticks a setting. The desired value defaults to the fleet's own
    /// report when it is legal, else the first legal value for the type.
    /// </summary>
    private void Tick(BiosCatalogEntry e, bool on)
    {
        if (!on)
        {
            _desired.Remove(e.Name);
            return;
        }

        // Only the current model's fleet values are consulted, and redacted entries are skipped to
        // find a usable value.
        string? reported = _fleetValues.TryGetValue(e.Name, out var values)
            ? values.FirstOrDefault(v => !v.IsRedacted)?.Value
            : null;

        // A legal fleet value wins. Otherwise an enumeration takes its first possible value
        // (Manageable ensures one exists for an enabled tick), an integer takes its lower bound or
        // "0" when there is none, and a string takes "". For example, an integer with bounds 1 to
        // 9 whose fleet reports "x" that IsLegal rejects gets "1".
        _desired[e.Name] = reported is not null && BiosBaselineRules.IsLegal(e, reported)
            ? reported
            : e.Type switch
            {
                BiosSettingType.Enumeration => e.PossibleValues[0],
                BiosSettingType.Integer => e.LowerBound.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                _ => "",
            };
    }

    /// <summary>
    /// Chooses the input by setting type. An enumeration without possible values, or any other
    /// type, falls through to a dash.
    /// </summary>
    private RenderFragment DesiredControl(BiosCatalogEntry e, string? want, bool enabled) => builder =>
    {
        string label = Localizer.Get("Bios.Raw.DesiredLabel", e.Name);
        // Every control's change goes through Set, which ignores settings that are not ticked.
        var onChange = EventCallback.Factory.Create<ChangeEventArgs>(this, ev => Set(e, ev.Value?.ToString()));
        switch (e.Type)
        {
            case BiosSettingType.Enumeration when e.PossibleValues.Count > 0:
                builder.OpenElement(0, "select");
                builder.AddAttribute(1, "class", "form-control bios-cellin");
                builder.AddAttribute(2, "data-testid", "bios-raw-desired");
                builder.AddAttribute(3, "aria-label", label);
                builder.AddAttribute(4, "disabled", !enabled);
                builder.AddAttribute(5, "value", want ?? "");
                builder.AddAttribute(6, "onchange", onChange);
                // An unticked select has no value in _desired, so an empty dash option gives its
                // empty value something to match.
                if (want is null)
                {
                    builder.OpenElement(7, "option");
                    builder.AddAttribute(8, "value");
                    builder.AddMarkupContent(9, "—");
                    builder.CloseElement();
                }
                foreach (var v in e.PossibleValues)
                {
                    builder.OpenElement(10, "option");
                    builder.AddAttribute(11, "value", v);
                    builder.AddContent(12, v);
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            case BiosSettingType.Integer:
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "type", "number");
                builder.AddAttribute(22, "class", "form-control bios-cellin bios-cellin-num");
                builder.AddAttribute(23, "data-testid", "bios-raw-desired");
                builder.AddAttribute(24, "aria-label", label);
                builder.AddAttribute(25, "disabled", !enabled);
                // A missing bound is null, so the attribute is left out and the number input is
                // unbounded on that side.
                builder.AddAttribute(26, "min", e.LowerBound);
                builder.AddAttribute(27, "max", e.UpperBound);
                builder.AddAttribute(28, "value", want ?? "");
                builder.AddAttribute(29, "onchange", onChange);
                builder.CloseElement();
                Text(builder, 30, "span", "bios-sub bios-mono", null,
                    BiosDisplay.Legal(e.Type, e.PossibleValues, e.MinLength, e.MaxLength, e.LowerBound, e.UpperBound, k => Localizer[k]));
                break;

            case BiosSettingType.String:
                builder.OpenElement(40, "input");
                builder.AddAttribute(41, "class", "form-control bios-cellin");
                builder.AddAttribute(42, "data-testid", "bios-raw-desired");
                builder.AddAttribute(43, "aria-label", label);
                builder.AddAttribute(44, "disabled", !enabled);
                // A null MaxLength leaves the length unlimited in the browser.
                builder.AddAttribute(45, "maxlength", e.MaxLength);
                builder.AddAttribute(46, "value", want ?? "");
                builder.AddAttribute(47, "onchange", onChange);
                builder.CloseElement();
                break;

            default:
                builder.AddMarkupContent(50, "<span class=\"bios-muted\">—</span>");
                break;
        }
    };

    /// <summary>
    /// Updates only settings already in _desired, so editing a control cannot add a setting. A null
    /// value is ignored.
    /// </summary>
    private void Set(BiosCatalogEntry e, string? value)
    {
        if (_desired.ContainsKey(e.Name) && value is not null)
        {
            _desired[e.Name] = value;
        }
    }

    /// <summary>
    /// Runs one save at a time: it checks the manage grant again, then writes through the service,
    /// then navigates back or shows the returned problem. _saving is reset on every path.
    /// </summary>
    private async Task SaveAsync()
    {
        // A second click while a save is running is ignored.
        if (_saving)
        {
            return;
        }
        _formError = null;
        _saving = true;

        // The manage grant is checked again at save time, not only on load.
        if (!await BiosAccess.CanManageAsync(Authorization, AuthState))
        {
            // Losing the grant makes the next render read-only and removes the save button.
            _canManage = false;
            Toasts.ShowError(Localizer["Bios.Baseline.Error.NotAuthorized"]);
            // This return happens before the try block, so _saving is reset here rather than by
            // finally.
            _saving = false;
            return;
        }

        try
        {
            // The request takes the live _desired dictionary, not a copy.
            var request = new BiosBaselineRequest(_name, _description, _vendor, _match, _enabled, _desired);
            // A null BaselineId asks the writer to create a baseline; a value updates that one.
            var result = await Writer.SaveAsync(BaselineId, request, await BiosAccess.UserAsync(AuthState));
            if (result.Saved)
            {
                Toasts.ShowSuccess(Localizer["Bios.Editor.Saved"]);
                Back();
            }
            else
            {
                // When the save neither succeeds nor finds the baseline missing, the error key is
                // built from the problem's code, with the setting name (or "") as the argument.
                // For example, a code "X" with no setting gives key "Bios.Baseline.Error.X" and
                // the argument "".
                _formError = result.NotFound
                    ? Localizer["Bios.Baseline.Error.NotFound"]
                    : Localizer.Get("Bios.Baseline.Error." + result.Problem!.Error, result.Problem.Setting ?? "");
            }
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged; the form shows a generic save error.
            Logger.LogWarning("BIOS baseline save failed ({Error})", ex.GetType().Name);
            _formError = Localizer["Bios.Baseline.Error.SaveFailed"];
        }
        finally
        {
            // Clears the loading state after success, a rejected save or a failure.
            _saving = false;
        }
    }
}
