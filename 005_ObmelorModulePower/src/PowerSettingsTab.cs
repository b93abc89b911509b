/*
 * Renders the Power policies page by hand through RenderTreeBuilder and drives every change on it
 * through one guarded path. OnInitializedAsync records the user name and the manage permission,
 * then LoadAsync fills the settings, policy, assignment and connected-agent fields that all the
 * Render methods draw from. Each button handler passes its work to MutateAsync, which turns away
 * overlapping clicks with _busy, re-checks the permission, runs the store call with its audit row
 * and toast, and then reloads everything. The page therefore always redraws from what the stores
 * return rather than from local edits. The add-form fields and the pending delete confirmation are
 * the only state kept between reloads.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;

namespace Obmelor.Module.Power;

/// <summary>
/// The Policies page of the Power module (mounted by the host under <c>/policies/power</c>): the
/// enforcement and auto-converge switches, the apply to every connected agent, the policy list
/// with its edit and delete, and the assignments in priority order with their add form.
/// Creating and editing a policy happens on <see cref="PowerPolicyEditorPage"/>; every mutation
/// here re-checks the manage permission first and is audited as the REST API audits it.
/// </summary>
public class PowerSettingsTab : ComponentBase
{
    [Inject] private ILogger<PowerSettingsTab> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService Authorization { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IAuditProvider Audit { get; set; } = default!;
    [Inject] private IModuleToasts Toasts { get; set; } = default!;
    [Inject] private IModuleHost Host { get; set; } = default!;
    /// <summary>
    /// Sends the current policies to the connected agents; used only by the apply button.
    /// </summary>
    [Inject] private IPowerSender Sender { get; set; } = default!;
    /// <summary>
    /// Holds the two global switches; the policy store below holds policies and assignments.
    /// </summary>
    [Inject] private IPowerSettingsStore Settings { get; set; } = default!;
    [Inject] private IPowerPolicyStore Store { get; set; } = default!;

    /// <summary>
    /// Stays "unknown" when the signed-in identity carries no name; it is stamped into every audit
    /// row and send.
    /// </summary>
    private string _username = "unknown";
    /// <summary>
    /// Read once at load and cleared by StillCanManageAsync; it hides every mutating control, but
    /// the edit link stays visible without it.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// False only until the first LoadAsync finishes, success or not; until then only the loading
    /// text renders.
    /// </summary>
    private bool _loaded;
    private bool _loadFailed;
    /// <summary>
    /// Set while a mutation is running; it disables the switches, shows loading on buttons and
    /// makes MutateAsync ignore further calls.
    /// </summary>
    private bool _busy;

    /// <summary>Re-keys the switches on every change, so a refused flip renders the recorded value again.</summary>
    private int _toggleCount;

    /// <summary>
    /// Not reset when a load fails, so after a failure the switches show the last values read, or
    /// this initial value if none were.
    /// </summary>
    private PowerSettings _settings = new(false);
    private IReadOnlyList<PowerPolicy> _policies = [];
    /// <summary>
    /// Kept in the order the store returns, which the table shows and MoveAsync swaps within.
    /// </summary>
    private IReadOnlyList<PowerAssignment> _assignments = [];

    /// <summary>Connected agents by id, to name Agent targets and to offer them in the add form.</summary>
    private Dictionary<Guid, string> _agents = [];

    /// <summary>The policy whose delete waits for a second click.</summary>
    private long? _confirmPolicyId;

    // ---- add form ------------------------------------------------------------
    private string _pickedPolicy = "";
    /// <summary>
    /// Agent is the default so the kind select and this field agree before the user picks anything.
    /// </summary>
    private PowerTargetKind _pickedKind = PowerTargetKind.Agent;
    /// <summary>
    /// Updated on every keystroke through oninput and trimmed only when the form is submitted.
    /// </summary>
    private string _targetKey = "";

    protected override async Task OnInitializedAsync()
    {
        // The name and permission are read before loading, so the first render after load already
        // knows whether to show the controls.
        var auth = await AuthState.GetAuthenticationStateAsync();
        _username = auth.User.Identity?.Name ?? "unknown";
        _canManage = await PowerAccess.CanManageAsync(Authorization, AuthState);
        await LoadAsync();
    }

    /// <summary>
    /// Reads the switches, the policies, the assignments and the connected agents. A failed read
    /// empties the lists and says so, so an empty list never passes for "nothing configured".
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // The reads run in sequence with no cancellation, and any one throwing skips the rest;
            // fields assigned before the throw keep their new values.
            _settings = await Settings.GetAsync(CancellationToken.None);
            _policies = await Store.GetPoliciesAsync(CancellationToken.None);
            _assignments = await Store.GetAssignmentsAsync(CancellationToken.None);
            // Distinct keeps a repeated connected id from being asked for twice.
            var connected = Host.GetConnectedAgentIds().Distinct().ToList();
            // GroupBy then First keeps the first hostname when the host returns more than one row
            // for an agent, so ToDictionary never throws on a duplicate key.
            _agents = (await Host.GetAgentsAsync(connected, CancellationToken.None))
                .GroupBy(a => a.AgentId)
                .ToDictionary(g => g.Key, g => g.First().Hostname);
            _loadFailed = false;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            Logger.LogWarning("Power policies load failed ({Error})", ex.GetType().Name);
            _policies = [];
            _assignments = [];
            _agents = [];
            _loadFailed = true;
        }
        finally
        {
            _loaded = true;
        }
    }

    /// <summary>
    /// The manage gate at the moment of a change. A role lost since the page loaded drops the
    /// controls and says why.
    /// </summary>
    private async Task<bool> StillCanManageAsync()
    {
        // The live check runs only while the page still believes it can manage; once _canManage is
        // false the method refuses at once, without asking again.
        if (_canManage && await PowerAccess.CanManageAsync(Authorization, AuthState))
        {
            return true;
        }

        _canManage = false;
        // A pending delete confirmation is dropped with the controls, so a regained permission
        // never starts half-confirmed.
        _confirmPolicyId = null;
        Toasts.ShowError(Localizer["Power.Settings.Error.NotAuthorized"]);
        return false;
    }

    /// <summary>A failed audit write is logged and swallowed: the change it records has landed.</summary>
    private async Task AuditAsync(AuditEvent row)
    {
        try
        {
            await Audit.LogAsync(row, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The exception is logged with its stack here, unlike the load and save failures,
            // which log only the type name.
            Logger.LogError(ex, "Power: the {EventType} audit row could not be written", row.EventType);
        }
    }

    /// <summary>Runs one mutation single-flight; a failure toasts and every outcome reloads the page's data.</summary>
    private async Task MutateAsync(string what, Func<Task> action)
    {
        // Blazor runs event handlers on one synchronization context, so this flag only needs to
        // stop a second handler from starting while the first is awaiting.
        if (_busy)
        {
            return;
        }

        // Raised before the check, so a second click while it is awaiting is turned away too.
        _busy = true;
        if (!await StillCanManageAsync())
        {
            // A refused permission returns without reloading; the page keeps its data, but the
            // controls are hidden by the cleared _canManage.
            _busy = false;
            return;
        }

        try
        {
            // An action that returns early on its own, such as a not-found delete, still falls
            // through to the reload below.
            await action();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Power {What} failed ({Error})", what, ex.GetType().Name);
            Toasts.ShowError(Localizer["Power.Settings.Error.SaveFailed"]);
        }
        finally
        {
            _busy = false;
            // The reload also runs after a failure, so a change that partly landed before throwing
            // is shown as recorded.
            await LoadAsync();
        }
    }

    private async Task ToggleAsync(bool autoConverge, ChangeEventArgs e)
    {
        // Anything other than a boolean true is read as unticked.
        var wanted = e.Value is true;
        // The count rises before the no-change check, so every change event re-keys the switch.
        // For example, with enforcement recorded on, an untick that is refused for lack of
        // permission gets no reload, yet the new key rebuilds the checkbox from _settings and it
        // shows ticked again.
        _toggleCount++;
        // The audit row compares against the value read at the last load, not against the checkbox
        // state the browser sent.
        var current = autoConverge ? _settings.AutoConvergeEnabled : _settings.EnforcementEnabled;
        // An event that matches the recorded value writes and audits nothing.
        if (wanted == current)
        {
            return;
        }

        await MutateAsync("settings change", async () =>
        {
            if (autoConverge)
            {
                // The setting is written before the audit row, so a failed write leaves no audit
                // entry, and a failed audit still leaves the setting changed.
                await Settings.SetAutoConvergeEnabledAsync(wanted, CancellationToken.None);
                await AuditAsync(PowerAudit.AutoConvergeToggled(current, wanted, _username));
            }
            else
            {
                await Settings.SetEnforcementEnabledAsync(wanted, CancellationToken.None);
                await AuditAsync(PowerAudit.EnforcementToggled(current, wanted, _username));
            }

            Toasts.ShowSuccess(Localizer["Power.Settings.Saved"]);
        });
    }

    private Task ApplyToConnectedAsync() => MutateAsync("apply to connected agents", async () =>
    {
        var summary = await Sender.ApplyToConnectedAgentsAsync(_username, CancellationToken.None);
        // A non-null Blocked value means nothing was sent; its name picks the localized reason, as
        // in Power.Settings.Send plus that value.
        if (summary.Blocked is { } blocked)
        {
            Toasts.ShowError(Localizer[$"Power.Settings.Send.{blocked}"]);
        }
        else
        {
            // The sent and skipped counts from the summary fill the success message.
            Toasts.ShowSuccess(Localizer.Get("Power.Settings.ApplySummary", summary.Sent, summary.Skipped));
        }
    });

    /// <summary>
    /// The first click asks, the second deletes. The assignments that go with the policy are read
    /// first, so the audit row can name them.
    /// </summary>
    private Task DeletePolicyAsync(PowerPolicy policy)
    {
        // Clicking delete on a different policy moves the pending confirmation to that row instead
        // of deleting anything.
        if (_confirmPolicyId != policy.Id)
        {
            _confirmPolicyId = policy.Id;
            return Task.CompletedTask;
        }

        // The confirmation is cleared before the mutation, so a failed or refused delete needs two
        // fresh clicks to try again.
        _confirmPolicyId = null;
        return MutateAsync("policy delete", async () =>
        {
            // The cascaded assignments come from the list held since the last load, not from a
            // fresh read of the store.
            var cascaded = _assignments.Where(a => a.PolicyId == policy.Id).ToList();
            // A false result means the policy was already gone; nothing is audited and the reload
            // drops the stale row.
            if (!await Store.DeletePolicyAsync(policy.Id, CancellationToken.None))
            {
                Toasts.ShowError(Localizer["Power.Settings.Error.NotFound"]);
                return;
            }

            await AuditAsync(PowerAudit.Policy("Delete", policy, _username, cascaded));
            Toasts.ShowSuccess(Localizer["Power.Settings.Deleted"]);
        });
    }

    /// <summary>
    /// Checked as the API checks it: the rules, an agent id for an Agent target (stored in its
    /// default form) and an existing collection for a Collection target.
    /// </summary>
    private Task AddAssignmentAsync() => MutateAsync("assignment create", async () =>
    {
        // An empty selection, a non-numeric value, or a policy not in the loaded list all end
        // here. The matched policy is kept for its name in the audit row.
        if (!long.TryParse(_pickedPolicy, out var policyId) || _policies.FirstOrDefault(p => p.Id == policyId) is not { } policy)
        {
            Toasts.ShowError(Localizer["Power.Settings.Assignments.PickPolicy"]);
            return;
        }

        // The key is trimmed before both the rules check and the stored request, so surrounding
        // spaces never reach the store.
        var key = _targetKey.Trim();
        // The rules run on the trimmed key before the Agent key is normalized, so they judge what
        // the user typed.
        var problem = PowerPolicyRules.Check(new PowerAssignmentRequest(policyId, _pickedKind, key));
        if (problem is not null)
        {
            Toasts.ShowError(Localizer[$"Power.Settings.Error.{problem.Error}"]);
            return;
        }

        // A parseable agent id is rewritten by Guid.ToString in its default form, lowercase with
        // hyphens and no braces, so the same agent typed in braces or capitals is stored as one
        // key.
        if (_pickedKind == PowerTargetKind.Agent && Guid.TryParse(key, out var agentId))
        {
            key = agentId.ToString();
        }
        else if (key.Length == 0
            || _pickedKind == PowerTargetKind.Agent
            || (_pickedKind == PowerTargetKind.Collection
                && await Host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Collection, key, CancellationToken.None) is null))
        {
            Toasts.ShowError(Localizer["Power.Settings.Error.Target"]);
            return;
        }

        // The request is built again with the normalized key, not the one the rules checked.
        var created = await Store.CreateAssignmentAsync(new PowerAssignmentRequest(policyId, _pickedKind, key), CancellationToken.None);
        await AuditAsync(PowerAudit.AssignmentCreated(created, policy.Name, _username));
        // Only the target text is cleared on success; the chosen policy and kind stay, ready for
        // the next target.
        _targetKey = "";
        Toasts.ShowSuccess(Localizer["Power.Settings.Saved"]);
    });

    private Task DeleteAssignmentAsync(PowerAssignment assignment) => MutateAsync("assignment delete", async () =>
    {
        // As with policies, false means the row was already gone, and nothing is audited.
        if (!await Store.DeleteAssignmentAsync(assignment.Id, CancellationToken.None))
        {
            Toasts.ShowError(Localizer["Power.Settings.Error.NotFound"]);
            return;
        }

        // The policy name may be null when the policy is no longer in the loaded list; the audit
        // row then carries null.
        await AuditAsync(PowerAudit.AssignmentDeleted(assignment, PolicyName(assignment.PolicyId), _username));
        Toasts.ShowSuccess(Localizer["Power.Settings.Deleted"]);
    });

    /// <summary>
    /// Swaps one assignment with its neighbour and submits the whole visible order, the way the
    /// API takes it; the reload then shows the order on record.
    /// </summary>
    private Task MoveAsync(long id, int direction) => MutateAsync("assignment reorder", async () =>
    {
        // Worked example: with order [7, 3, 9], moving id 3 by -1 gives index 1 and neighbour 0,
        // and the swap submits [3, 7, 9]. Moving 9 by +1 gives neighbour 3, past the end, so
        // nothing is sent, though the reload still runs.
        var order = _assignments.Select(a => a.Id).ToList();
        var index = order.IndexOf(id);
        var neighbour = index + direction;
        if (index < 0 || neighbour < 0 || neighbour >= order.Count)
        {
            return;
        }

        (order[index], order[neighbour]) = (order[neighbour], order[index]);
        // The count limit is checked here before the store is called, and a list over it gets the
        // same reorder error as a refused reorder.
        if (order.Count > PowerPolicyRules.MaxReorderCount || !await Store.ReorderAsync(order, CancellationToken.None))
        {
            Toasts.ShowError(Localizer["Power.Settings.Error.ReorderFailed"]);
            return;
        }

        // The audit row records the submitted order, not the priorities the reload reads back.
        await AuditAsync(PowerAudit.Reordered(order, _username));
    });

    /// <summary>
    /// Null when the id is not among the loaded policies; the assignment table then shows "#" and
    /// the id.
    /// </summary>
    private string? PolicyName(long id) => _policies.FirstOrDefault(p => p.Id == id)?.Name;

    /// <summary>An Agent target reads as its hostname while the agent is connected.</summary>
    private string TargetName(PowerAssignment a) =>
        a.TargetKind == PowerTargetKind.Agent && Guid.TryParse(a.TargetKey, out var id) && _agents.TryGetValue(id, out var host)
            ? host
            : a.TargetKey;

    /// <summary>
    /// Each Render method starts its sequence numbers from 0 again, which is valid only because
    /// every call sits inside its own region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section power-settings-tab");
        builder.AddAttribute(2, "data-testid", "power-settings-tab");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "section-header");
        builder.OpenElement(5, "h3");
        builder.AddContent(6, Localizer["Power.Settings.Title"]);
        builder.CloseElement();
        // The header button only navigates; the editor page decides for itself what it allows.
        if (_canManage)
        {
            builder.OpenComponent<ActionButton>(7);
            builder.AddComponentParameter(8, "Type", ActionButtonType.Add);
            builder.AddComponentParameter(9, "CustomLabel", (string)Localizer["Power.Settings.Policies.New"]);
            builder.AddComponentParameter(10, "data-testid", "power-policy-new");
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create(this,
                () => Nav.NavigateTo(PowerPolicyEditorPage.NewPath)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (!_loaded)
        {
            builder.OpenElement(12, "p");
            builder.AddContent(13, Localizer["Common.Loading"]);
            builder.CloseElement();
        }
        else
        {
            // The warning is shown above the sections, which still render, with their lists empty.
            if (_loadFailed)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "settings-alert warning");
                builder.AddAttribute(16, "role", "status");
                builder.AddAttribute(17, "data-testid", "power-load-failed");
                builder.AddContent(18, Localizer["Power.Settings.Error.LoadFailed"]);
                builder.CloseElement();
            }

            builder.OpenRegion(19);
            RenderSwitches(builder);
            builder.CloseRegion();
            builder.OpenRegion(20);
            RenderPolicies(builder);
            builder.CloseRegion();
            builder.OpenRegion(21);
            RenderAssignments(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers repeat on each pass of the loop; the key set on each input is what tells
    /// the two switches apart during diffing.
    /// </summary>
    private void RenderSwitches(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "power-switches");
        builder.AddAttribute(2, "data-testid", "power-switches");
        builder.AddAttribute(3, "data-enforcement", _settings.EnforcementEnabled ? "true" : "false");
        builder.AddAttribute(4, "data-autoconverge", _settings.AutoConvergeEnabled ? "true" : "false");

        // Enforcement renders first, then auto-converge, and the flag passed to ToggleAsync tells
        // the handler which one changed.
        foreach (var autoConverge in new[] { false, true })
        {
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "checkbox-label");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "checkbox");
            builder.AddAttribute(9, "data-testid", autoConverge ? "power-autoconverge-toggle" : "power-enforcement-toggle");
            builder.AddAttribute(10, "checked", autoConverge ? _settings.AutoConvergeEnabled : _settings.EnforcementEnabled);
            builder.AddAttribute(11, "disabled", !_canManage || _busy);
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleAsync(autoConverge, e)));
            // The key pairs the switch with the change count, so each change event replaces the
            // input element rather than patching it.
            builder.SetKey((autoConverge, _toggleCount));
            builder.CloseElement();
            builder.OpenElement(13, "span");
            builder.AddContent(14, Localizer[autoConverge ? "Power.Settings.AutoConverge.Enable" : "Power.Settings.Enforcement.Enable"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // While enforcement is off the hint shows, and the apply button below is disabled.
        if (!_settings.EnforcementEnabled)
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "form-hint");
            builder.AddAttribute(17, "data-testid", "power-plan-only");
            builder.AddContent(18, Localizer["Power.Settings.PlanOnly"]);
            builder.CloseElement();
        }

        if (_canManage)
        {
            builder.OpenComponent<ActionButton>(19);
            builder.AddComponentParameter(20, "Type", ActionButtonType.Apply);
            builder.AddComponentParameter(21, "CustomLabel", (string)Localizer["Power.Settings.ApplyConnected"]);
            builder.AddComponentParameter(22, "data-testid", "power-apply-connected");
            // Apply is disabled while enforcement is off, and shows loading rather than disabling
            // while another mutation runs.
            builder.AddComponentParameter(23, "Disabled", !_settings.EnforcementEnabled);
            builder.AddComponentParameter(24, "IsLoading", _busy);
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create(this, ApplyToConnectedAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderPolicies(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h4");
        builder.AddContent(1, Localizer["Power.Settings.Policies.Heading"]);
        builder.CloseElement();

        if (_policies.Count == 0)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "data-testid", "power-policies-empty");
            builder.AddContent(4, Localizer["Power.Settings.Policies.Empty"]);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(5, "table");
        builder.AddAttribute(6, "class", "data-table");
        builder.OpenElement(7, "thead");
        builder.OpenElement(8, "tr");
        // The empty key is the untitled actions column; it is written as an empty string and never
        // looked up.
        foreach (var key in new[] { "Power.Settings.Form.Name", "Power.Settings.Form.Managed", "Power.Settings.Form.Enabled", "" })
        {
            builder.OpenElement(9, "th");
            builder.AddContent(10, key.Length == 0 ? "" : Localizer[key]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "tbody");
        foreach (var policy in _policies)
        {
            builder.OpenElement(12, "tr");
            builder.AddAttribute(13, "data-testid", "power-policy-row");
            builder.AddAttribute(14, "data-policy", policy.Id);
            // Keying rows by policy id makes diffing follow the policy when the list changes after
            // a reload.
            builder.SetKey(policy.Id);

            builder.OpenElement(15, "td");
            builder.AddContent(16, policy.Name);
            if (policy.Description is { Length: > 0 } description)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "form-hint");
                builder.AddContent(19, description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(20, "td");
            // A policy with no managed values reads as none; otherwise the message gets its value
            // count and the size of the whole catalog.
            builder.AddContent(21, policy.Values.Count == 0
                ? Localizer["Power.Settings.Policies.NoneManaged"]
                : Localizer.Get("Power.Settings.Policies.Managed", policy.Values.Count, PowerCatalog.All.Count));
            builder.CloseElement();

            builder.OpenElement(22, "td");
            builder.AddContent(23, Localizer[policy.Enabled ? "Power.PoliciesSummary.On" : "Power.PoliciesSummary.Off"]);
            builder.CloseElement();

            builder.OpenElement(24, "td");
            builder.AddAttribute(25, "class", "power-actions");
            builder.OpenComponent<ActionButton>(26);
            builder.AddComponentParameter(27, "Type", ActionButtonType.Edit);
            builder.AddComponentParameter(28, "Size", "icon");
            builder.AddComponentParameter(29, "data-testid", "power-policy-edit");
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create(this,
                () => Nav.NavigateTo(PowerPolicyEditorPage.EditorPath(policy.Id))));
            builder.CloseComponent();
            // The edit button above shows to every viewer, while delete needs the manage
            // permission.
            if (_canManage)
            {
                var confirming = _confirmPolicyId == policy.Id;
                builder.OpenComponent<ActionButton>(31);
                builder.AddComponentParameter(32, "Type", ActionButtonType.Delete);
                // The pending row's delete grows to a small labelled button asking for
                // confirmation; every other row keeps the bare icon.
                builder.AddComponentParameter(33, "Size", confirming ? "small" : "icon");
                builder.AddComponentParameter(34, "CustomLabel", confirming ? (string)Localizer["Power.Settings.Policies.ConfirmDelete"] : null);
                builder.AddComponentParameter(35, "data-testid", "power-policy-delete");
                builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, () => DeletePolicyAsync(policy)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAssignments(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h4");
        builder.AddContent(1, Localizer["Power.Settings.Assignments.Heading"]);
        builder.CloseElement();
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "form-hint");
        builder.AddContent(4, Localizer["Power.Settings.Assignments.Hint"]);
        builder.CloseElement();

        builder.OpenElement(5, "table");
        builder.AddAttribute(6, "class", "data-table");
        builder.AddAttribute(7, "data-testid", "power-assignments");
        builder.OpenElement(8, "tbody");
        // An index loop is used because the move buttons need the position to disable up on the
        // first row and down on the last.
        for (var i = 0; i < _assignments.Count; i++)
        {
            var a = _assignments[i];
            builder.OpenElement(9, "tr");
            builder.AddAttribute(10, "data-testid", "power-assignment-row");
            builder.AddAttribute(11, "data-assignment", a.Id);
            builder.SetKey(a.Id);

            builder.OpenElement(12, "td");
            // The stored priority is shown as read; it is not recomputed from the row's position
            // in the list.
            builder.AddContent(13, a.Priority);
            builder.CloseElement();
            builder.OpenElement(14, "td");
            // A policy missing from the loaded list shows as "#" followed by its id.
            builder.AddContent(15, PolicyName(a.PolicyId) ?? "#" + a.PolicyId);
            builder.CloseElement();
            builder.OpenElement(16, "td");
            builder.AddContent(17, Localizer[$"Power.Settings.TargetKind.{a.TargetKind}"]);
            builder.CloseElement();
            builder.OpenElement(18, "td");
            // Only connected agents have a hostname here, so a disconnected agent shows its raw
            // id.
            builder.AddContent(19, TargetName(a));
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "class", "power-actions");
            if (_canManage)
            {
                var id = a.Id;
                builder.OpenComponent<ActionButton>(22);
                builder.AddComponentParameter(23, "Type", ActionButtonType.MoveUp);
                builder.AddComponentParameter(24, "Size", "icon");
                builder.AddComponentParameter(25, "Disabled", i == 0);
                builder.AddComponentParameter(26, "data-testid", "power-assignment-up");
                builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(id, -1)));
                builder.CloseComponent();
                builder.OpenComponent<ActionButton>(28);
                builder.AddComponentParameter(29, "Type", ActionButtonType.MoveDown);
                builder.AddComponentParameter(30, "Size", "icon");
                builder.AddComponentParameter(31, "Disabled", i == _assignments.Count - 1);
                builder.AddComponentParameter(32, "data-testid", "power-assignment-down");
                builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(id, 1)));
                builder.CloseComponent();
                builder.OpenComponent<ActionButton>(34);
                builder.AddComponentParameter(35, "Type", ActionButtonType.Delete);
                builder.AddComponentParameter(36, "Size", "icon");
                builder.AddComponentParameter(37, "data-testid", "power-assignment-delete");
                builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create(this, () => DeleteAssignmentAsync(a)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The empty message comes after the table, which still renders with an empty body.
        if (_assignments.Count == 0)
        {
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "data-testid", "power-assignments-empty");
            builder.AddContent(41, Localizer["Power.Settings.Assignments.Empty"]);
            builder.CloseElement();
        }

        // The add form is hidden when there is no policy to pick, as well as when the user cannot
        // manage.
        if (_canManage && _policies.Count > 0)
        {
            builder.OpenRegion(42);
            RenderAssignmentForm(builder);
            builder.CloseRegion();
        }
    }

    private void RenderAssignmentForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "power-fields");
        builder.AddAttribute(2, "data-testid", "power-assignment-form");

        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "form-control");
        builder.AddAttribute(5, "data-testid", "power-assignment-policy");
        // The value is bound one way from the field, so a reload redraws the selection the user
        // made.
        builder.AddAttribute(6, "value", _pickedPolicy);
        // The onchange handler stores the raw option value; the empty first option makes
        // AddAssignmentAsync ask for a policy.
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _pickedPolicy = e.Value?.ToString() ?? ""));
        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value", "");
        builder.AddContent(10, Localizer["Power.Settings.Assignments.PickPolicy"]);
        builder.CloseElement();
        foreach (var policy in _policies)
        {
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", policy.Id.ToString());
            builder.AddContent(13, policy.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "select");
        builder.AddAttribute(15, "class", "form-control");
        builder.AddAttribute(16, "data-testid", "power-assignment-kind");
        builder.AddAttribute(17, "value", _pickedKind.ToString());
        // A value that does not parse as a target kind falls back to Agent.
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => _pickedKind = Enum.TryParse<PowerTargetKind>(e.Value?.ToString(), out var kind) ? kind : PowerTargetKind.Agent));
        foreach (var kind in Enum.GetValues<PowerTargetKind>())
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", kind.ToString());
            builder.AddContent(21, Localizer[$"Power.Settings.TargetKind.{kind}"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Connected agents are offered by hostname; any agent id, collection or tag key can be typed.
        builder.OpenElement(22, "input");
        // The list attribute links this input to the datalist below by its id, and maxlength keeps
        // typed keys within the rules' limit.
        builder.AddAttribute(23, "class", "form-control");
        builder.AddAttribute(24, "type", "text");
        builder.AddAttribute(25, "list", "power-agent-ids");
        builder.AddAttribute(26, "maxlength", PowerPolicyRules.MaxTargetKeyLength);
        builder.AddAttribute(27, "placeholder", Localizer["Power.Settings.Assignments.TargetKey"]);
        builder.AddAttribute(28, "data-testid", "power-assignment-target");
        builder.AddAttribute(29, "value", _targetKey);
        builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _targetKey = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.OpenElement(31, "datalist");
        builder.AddAttribute(32, "id", "power-agent-ids");
        // Options carry the agent id as the value and the hostname as the label, so picking one
        // fills in the id.
        foreach (var (id, hostname) in _agents)
        {
            builder.OpenElement(33, "option");
            builder.AddAttribute(34, "value", id.ToString());
            builder.AddAttribute(35, "label", hostname);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<ActionButton>(36);
        builder.AddComponentParameter(37, "Type", ActionButtonType.Add);
        builder.AddComponentParameter(38, "CustomLabel", (string)Localizer["Power.Settings.Assignments.Add"]);
        builder.AddComponentParameter(39, "data-testid", "power-assignment-add");
        // While busy the add button shows loading, and a click in that time is ignored by
        // MutateAsync.
        builder.AddComponentParameter(40, "IsLoading", _busy);
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create(this, AddAssignmentAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
