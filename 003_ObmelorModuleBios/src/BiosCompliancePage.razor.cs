using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// The fleet BIOS compliance page, brokered into the frame at
/// <c>policies/bios/compliance</c> (under the Policies nav group — not its own tab). Viewing needs
/// <c>bios.view</c>; the page owns its own permission gate and empty state.
/// </summary>
[Authorize]
[Route("/" + BiosCompliancePage.Path)]
public partial class BiosCompliancePage : ComponentBase, IAsyncDisposable
{
    internal const string Path = "policies/bios/compliance";

    /// <summary>The four <see cref="BiosComplianceState"/> cards, in display order.</summary>
    private static readonly BiosComplianceState[] CardStates =
    [
        BiosComplianceState.Compliant,
        BiosComplianceState.Drifted,
        BiosComplianceState.Unknown,
        BiosComplianceState.NotSupported,
    ];

    private bool? _allowed;
    private bool _canRemediate;
    private bool _canSetPassword;
    private BiosFleetCompliance? _fleet;
    /// <summary>
    /// Keyed by vendor and model rather than by the model object, so the selection still matches
    /// after a reload replaces _fleet.
    /// </summary>
    private (string Vendor, string Model)? _selected;
    private IAsyncDisposable? _watch;
    private bool _disposed;
    private BiosComplianceState? _filter;
    /// <summary>
    /// Picks are agent ids, so they survive live reloads; Toggle clears them when the list changes.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Guid> _picked = new();
    private System.Collections.Generic.Dictionary<string, string> _names = new(System.StringComparer.Ordinal);

    /// <summary>The URL came in over the frame bridge. A URL, not storage, so refresh survives.</summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "state")]
    public string? StateQuery { get; set; }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Parsing ignores case and would also accept numeric strings, so the result must be one of
        // the four card states; anything else, including a missing query, shows no list.
        _filter = System.Enum.TryParse(StateQuery, true, out BiosComplianceState parsed) && CardStates.Contains(parsed)
            ? parsed
            : null;
    }

    /// <summary>The <c>selected</c> class for the card of the state whose element list is shown.</summary>
    private string? Sel(BiosComplianceState s) => _filter == s ? "selected" : null;

    /// <summary>
    /// Agents on the filtered list that may be put to the BIOS admin password (US-026AA). Filtered to
    /// Compliant/Drifted/Unknown — an agent the OS does not support takes no credential.
    /// </summary>
    private bool Selectable(BiosComplianceState filter) =>
        _canSetPassword && filter != BiosComplianceState.NotSupported;

    /// <summary>Ticks or unticks one agent on the list.</summary>
    private void Pick(Guid agentId, ChangeEventArgs e)
    {
        // Any value that is not true, including a non-bool, unticks.
        if (e.Value is bool on && on) _picked.Add(agentId);
        else _picked.Remove(agentId);
    }

    /// <summary>
    /// The table header's tick-all box — ticks or clears every agent on the filtered list, as the box
    /// says. Derived, not stored.
    /// </summary>
    private void PickAll(System.Collections.Generic.IEnumerable<BiosAgentCompliance> agents, ChangeEventArgs e)
    {
        foreach (BiosAgentCompliance a in agents)
        {
            // Only agents on the given list change; picks for other agents stay as they are.
            if (e.Value is bool on && on) _picked.Add(a.AgentId);
            else _picked.Remove(a.AgentId);
        }
    }

    /// <summary><c>"true"</c>/<c>"false"</c> for the card's <c>aria-pressed</c>.</summary>
    private string Pressed(BiosComplianceState s) => _filter == s ? "true" : "false";

    /// <summary>Selects a state's element list, or clears it when it is already the one shown.</summary>
    private void Toggle(BiosComplianceState s)
    {
        _filter = _filter == s ? null : s;
        // Switching state lists drops all picks, so the bulk password button never carries agents
        // from another list.
        _picked.Clear();
        // The lowercase state round-trips through the query; OnParametersSet parses it back
        // case-insensitively and sets the same filter.
        Nav.NavigateTo(_filter is { } f ? $"{Path}?state={f.ToString().ToLowerInvariant()}" : Path, forceLoad: false);
    }

    /// <summary>The label for a state, as the cards show it.</summary>
    private string StateLabel(BiosComplianceState s) =>
        s == BiosComplianceState.NotSupported ? Localizer["Bios.Status.NotSupported"] : Localizer[$"Bios.Legend.{s}"];

    /// <summary>
    /// The Detail cell of a list row. A drifted agent names how many settings differ — the names and
    /// values are on the drill-down beneath the table, so they are not repeated here. Anything else
    /// shows the agent's reason, or a dash.
    /// </summary>
    private string StateDetail(BiosAgentCompliance a) => a.State == BiosComplianceState.Drifted
        ? Localizer.Get(BiosDisplay.CountKey("Bios.Compliance.DriftCount", a.DriftedCount), a.DriftedCount)
        : string.IsNullOrEmpty(a.Reason) ? "—" : a.Reason!;

    /// <summary>
    /// The models shown by the table — filtered in the client from the loaded fleet.
    /// </summary>
    /// <remarks>
    /// Selecting the NotSupported card swaps the by-model rollup for "why don't I have per-model
    /// detail?", so the card's row list is exactly the models it counted — and no other model.
    /// Otherwise the rollup shows every model that is not wholly unsupported.
    /// </remarks>
    private System.Collections.Generic.List<BiosModelCompliance> RollupModels() =>
        _fleet?.Models.Where(m => (m.AgentCount > 0 && m.NotSupported == m.AgentCount) == (_filter == BiosComplianceState.NotSupported))
            .ToList()
        ?? [];

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        _allowed = await BiosAccess.HasAsync(Authorization, AuthState, "bios.view");

        // Without view permission no data loads and no watch starts; _allowed stays null only
        // until this first check completes.
        if (_allowed != true) return;

        // Both action permissions are read once here and are not rechecked on live reloads.
        _canRemediate = await BiosAccess.HasAsync(Authorization, AuthState, "bios.remediate");
        _canSetPassword = await BiosAccess.HasAsync(Authorization, AuthState, "bios.password");

        await LoadAsync();
        _watch = await BiosLive.WatchFleetAsync(
            Services,
            Logger,
            async () =>
            {
                // The watch callback may fire off the renderer's dispatcher, so the reload and the
                // re-render have to go through InvokeAsync.
                await InvokeAsync(async () =>
                {
                    await LoadAsync();
                    StateHasChanged();
                });
            });
        // The page may have been disposed while the load or the watch setup was awaiting.
        if (_disposed) await BiosLive.StopAsync(_watch, Logger);
    }

    /// <summary>
    /// Loads the fleet rollup and, on the first load, picks the model whose element list opens below it.
    /// </summary>
    /// <remarks>
    /// The element list defaults to the first model that has drift — that is where the answer to "why"
    /// lives; a fleet with none opens no element list.
    /// </remarks>
    private async Task LoadAsync()
    {
        _fleet = await Compliance.GetFleetAsync(CancellationToken.None);
        // The ??= picks the default model only while nothing is selected, so live reloads keep the
        // user's choice. If the selected model leaves the fleet, Selected() returns null and the
        // drill-down hides rather than jumping to another model.
        _selected ??= _fleet.Models.FirstOrDefault(m => m.Drifted > 0) is { } first
            ? (first.Vendor, first.Model)
            : null;
        await LoadNamesAsync();
    }

    /// <summary>
    /// Loads the plain‑English names of the settings the chosen model's element list shows. Best
    /// effort: with no catalog entry for a setting, the raw name stands.
    /// </summary>
    private async Task LoadNamesAsync()
    {
        var names = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        if (_selected is { } model)
        {
            foreach (BiosCatalogEntry e in
                     await Store.GetCatalogAsync(model.Vendor, model.Model, CancellationToken.None))
                names[e.Name] = e.DisplayName;
        }

        // The map is built aside and swapped in whole, so a render during the catalog await still
        // sees the previous complete map.
        _names = names;
    }

    /// <summary>Whether this is the model whose element list is open.</summary>
    private bool IsSelected(BiosModelCompliance m) =>
        _selected is { } s && s.Vendor == m.Vendor && s.Model == m.Model;

    /// <summary>The open model's block — only when it has drift to show.</summary>
    private BiosModelCompliance? Selected() => _fleet?.Models.FirstOrDefault(m => IsSelected(m) && m.Drifted > 0);

    /// <summary>Opens a model's element list; clicking the open one leaves it open.</summary>
    private async Task Select(BiosModelCompliance m)
    {
        // Models without drift have no drill-down; clicking the open model reselects it and
        // reloads its names.
        if (m.Drifted <= 0) return;
        _selected = (m.Vendor, m.Model);
        await LoadNamesAsync();
    }

    /// <summary>
    /// A row's note after the manufacturer, space‑dotted <b>inside</b> the line: names a model that has
    /// no baseline, unless none of its agents is supported.
    /// </summary>
    private string RowNote(BiosModelCompliance m)
    {
        // A model with zero agents also matches the first test, so it gets no note.
        if (m.NotSupported == m.AgentCount || m.Baseline is not null) return "";
        return " · " + Localizer["Bios.Compliance.NoBaselineNote"];
    }

    /// <summary>The not‑supported agent the card narrates the reason for, if there is one.</summary>
    private BiosAgentCompliance? NotSupportedExample() => _fleet?.Models
        .SelectMany(m => m.Agents)
        .FirstOrDefault(a => a.State == BiosComplianceState.NotSupported);

    /// <summary>Asks one agent to send its BIOS measurement.</summary>
    private async Task CollectAsync(Guid agentId)
    {
        try
        {
            BiosSendOutcome o = await Sender.RequestCollectAsync(agentId, CancellationToken.None);
            // The outcome's name forms the key, so every non-Sent outcome needs a matching
            // "Bios.Send.{name}" entry.
            if (o == BiosSendOutcome.Sent) Toasts.ShowSuccess(Localizer["Bios.Send.Sent"]);
            else Toasts.ShowError(Localizer[$"Bios.Send.{o}"]);
        }
        catch (System.Exception ex)
        {
            // Only the exception type is logged; the toast stays generic.
            Logger.LogWarning("BIOS collect request failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Send.Failed"]);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        await BiosLive.StopAsync(_watch, Logger);
    }
}
