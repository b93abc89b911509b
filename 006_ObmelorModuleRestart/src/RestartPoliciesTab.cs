/*
 * Renders the Restart policies page by hand through `RenderTreeBuilder`, so every element,
 * attribute and child component carries a fixed sequence number. On initialization it reads the
 * role, the settings, then everything `LoadAsync` fetches, and registers a live watcher that
 * afterwards refreshes only the fleet snapshot. The loaded lists sit in fields that the render
 * helpers and the name lookups (`PolicyName`, `AgentName`, `TargetName`) all read. Each mutation
 * follows the same path: guard flags, `StillCanManageAsync`, one `IRestartPolicyService` call, a
 * toast, and usually a full `LoadAsync`. Deletes go through two steps, where `ConfirmPolicy` or
 * `ConfirmAssignment` store a deferred call in `_confirmAction` and `DeleteAsync` runs it.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Restart;

/// <summary>
/// The Policies tab of the Restart page: the enforcement switch, the policy
/// list with its action column, the fleet progress tiles and the assignment
/// list with its add form. Editing a policy happens on the policy editor page;
/// this tab links to it, reorders and deletes assignments and deletes policies
/// behind a confirm dialog. Every mutation re-checks the role first.
///
/// <para>
/// The policies and the assignments come from the module's own store; the
/// agent groups and the agents the assignments point at come through
/// <see cref="IModuleHost"/>. When a read fails the lists stay empty and the
/// page says it could not load.
/// </para>
/// </summary>
public class RestartPoliciesTab : ComponentBase, IAsyncDisposable
{
    /// <summary>The scoped-style attribute the page's stylesheet is keyed on.</summary>
    private const string StyleScope = "b-94ntuuwbwr";

    /// <summary>
    /// Only passed to `RestartLive.WatchFleetAsync` together with the logger; nothing else in the
    /// component resolves services from it.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private IRestartFleetService FleetService { get; set; } = default!;
    /// <summary>
    /// Each log call in the component records only the exception's type name, never its message.
    /// </summary>
    [Inject] private ILogger<RestartPoliciesTab> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    /// <summary>
    /// Used together with `AuthState` by `RestartAccess.CanManageAsync`, both at initialization and
    /// before every mutation.
    /// </summary>
    [Inject] private IAuthorizationService Authorization { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IModuleToasts Toasts { get; set; } = default!;
    [Inject] private IModuleHost Host { get; set; } = default!;
    /// <summary>
    /// All writes go through this service and each one passes `_username` as the actor. Reads come
    /// from `Store` and `Settings`.
    /// </summary>
    [Inject] private IRestartPolicyService Service { get; set; } = default!;
    [Inject] private IRestartSettingsStore Settings { get; set; } = default!;
    [Inject] private IRestartPolicyStore Store { get; set; } = default!;

    /// <summary>
    /// Shown in the enforcement hint. It keeps 14 until `Settings.GetAsync` returns, and also when
    /// initialization throws before that read.
    /// </summary>
    private int _leaseDays = 14;
    /// <summary>
    /// Replaced as a whole by each `LoadAsync`, never changed in place. It is empty until the first
    /// load and after a failed one.
    /// </summary>
    private IReadOnlyList<RestartPolicyRecord> _policies = [];
    private IReadOnlyList<RestartAssignment> _assignments = [];
    /// <summary>
    /// Agent groups, read through the host bridge - a group only labels what
    /// an assignment points at, so the module reads names, not the host's
    /// definitions.
    /// </summary>
    private IReadOnlyList<ModuleAgentGroup> _groups = [];
    /// <summary>
    /// Hostname lookups for `AgentName`. It holds only the agents the host returned for
    /// `_agentIds`, so it can have fewer entries than that set.
    /// </summary>
    private IReadOnlyList<ModuleAgentInfo> _agents = [];
    /// <summary>
    /// The id set `LoadAsync` asked the host about, which is the connected agents plus every agent
    /// an assignment targets. It feeds the agent options of the add form, including ids with no
    /// entry in `_agents`, and those show as their guid.
    /// </summary>
    private IReadOnlyCollection<Guid> _agentIds = [];
    /// <summary>
    /// The name of the signed-in identity, passed to every service write. When the identity has no
    /// name, the text "unknown" is sent instead.
    /// </summary>
    private string _username = "unknown";
    /// <summary>
    /// The policy select's raw value: empty for the placeholder option, otherwise a policy id as
    /// text, which `AddAssignmentAsync` parses with `long.TryParse`.
    /// </summary>
    private string _pickedPolicy = "";
    /// <summary>
    /// The target select's raw value in the "&lt;kind&gt;:&lt;key&gt;" form built by
    /// `RenderAssignmentForm`, or empty. It is cleared together with `_pickedPolicy` after a
    /// successful add.
    /// </summary>
    private string _pickedTarget = "";
    /// <summary>The enforcement switch's value the page last wrote - what the record says.</summary>
    private bool _enforcement;
    /// <summary>True while a settings save is in flight, so a second flip does not race the first.</summary>
    private bool _switching;
    /// <summary>
    /// Numbers the switch's change events. The checkbox is keyed on this
    /// count, so every change renders a fresh element in the current
    /// recorded state instead of keeping a refused flip on screen.
    /// </summary>
    private int _toggleCount;
    /// <summary>False while the page loads, so the first frame is not a false "no data".</summary>
    private bool _loaded;
    /// <summary>True when the load threw, so an empty list cannot pass for "nothing configured".</summary>
    private bool _loadFailed;
    /// <summary>
    /// Set once from the role at initialization. After that, only `StillCanManageAsync` assigns it,
    /// and only to false, so lost rights hide the management controls until the page is built
    /// again.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// Guards `AddAssignmentAsync` against a second click and drives the add button's loading
    /// state.
    /// </summary>
    private bool _adding;
    /// <summary>
    /// Guards `DeleteAsync` against re-entry. It also disables the dialog's cancel button and puts
    /// its OK button in the loading state.
    /// </summary>
    private bool _deleting;
    /// <summary>
    /// Null before the first read and after any failed read. `RenderFleet` then draws nothing, and
    /// the per-policy agent counts fall back to 0.
    /// </summary>
    private RestartFleetView? _fleet;
    /// <summary>
    /// The handle returned by `RestartLive.WatchFleetAsync`. It is stopped either in `DisposeAsync`
    /// or right after registration when disposal has already happened.
    /// </summary>
    private IAsyncDisposable? _watch;
    /// <summary>True once the page is disposed, so a watcher registered afterwards is stopped at once.</summary>
    private bool _disposed;

    // ---- confirm dialog ------------------------------------------------------
    private string _confirmTitle = "";
    /// <summary>
    /// Body text and subject line of the confirm dialog, set together with `_confirmTitle` by
    /// `ConfirmPolicy` or `ConfirmAssignment`.
    /// </summary>
    private string _confirmBody = "";
    private string _confirmSubject = "";
    /// <summary>
    /// The delete waiting for confirmation. While it is non-null and `_canManage` holds, the dialog
    /// renders, and setting it to null closes the dialog. Its result is true when something was
    /// deleted and false when the service found nothing to delete.
    /// </summary>
    private Func<Task<bool>>? _confirmAction;

    /// <summary>
    /// The order matters here. The role and username come first, so nothing renders with the wrong
    /// controls or writes with the wrong actor. The settings come before the lists, and the watcher
    /// is registered last, after a first fleet read already exists.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // One catch covers the role check, the settings read and the watcher registration.
        // `LoadAsync` handles its own read failures, so this block only catches what the other
        // steps throw.
        try
        {
            var auth = await AuthState.GetAuthenticationStateAsync();
            _username = auth.User.Identity?.Name ?? "unknown";
            // `_canManage` gates the New button, the action columns, the add form and the dialog
            // in every later render.
            _canManage = await RestartAccess.CanManageAsync(Authorization, AuthState);

            var settings = await Settings.GetAsync();
            _enforcement = settings.EnforcementEnabled;
            _leaseDays = settings.LeaseDays;

            // `LoadAsync` always sets `_loaded`, whether its reads succeed or fail.
            await LoadAsync();

            // The callback reloads only the fleet snapshot. Policies and assignments on screen
            // change only through this page's own reloads.
            _watch = await RestartLive.WatchFleetAsync(Services, Logger,
                async () =>
                {
                    // The callback can arrive off the renderer's synchronization context, so the
                    // reload and the re-render are marshalled through `InvokeAsync`.
                    await InvokeAsync(async () =>
                    {
                        await LoadFleetAsync();
                        StateHasChanged();
                    });
                });
            // If `DisposeAsync` ran while the registration above was still awaiting, `_watch` was
            // not yet assigned when disposal stopped it, so this new watcher is stopped here
            // instead.
            if (_disposed)
            {
                await RestartLive.StopAsync(_watch, Logger);
            }
        }
        catch (Exception ex)
        {
            // The switch keeps its default (off) and the page says it could not load.
            Logger.LogWarning("Restart policies initialization failed ({Error})", ex.GetType().Name);
            // Both flags are set, so the render shows the load warning and also the (possibly
            // empty) sections, instead of staying in the Loading state.
            _loadFailed = true;
            _loaded = true;
        }
    }

    /// <summary>
    /// Tears the live watcher down with the page.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Set before stopping, so an `OnInitializedAsync` that is still awaiting the watcher
        // registration sees it afterwards and stops the watcher itself.
        _disposed = true;
        return RestartLive.StopAsync(_watch, Logger);
    }

    /// <summary>
    /// A policy's name for the assignment that points at it, or the id when
    /// the policy is not in the loaded list.
    /// </summary>
    private string PolicyName(long id) =>
        _policies.FirstOrDefault(p => p.Id == id)?.Name ?? "#" + id;

    /// <summary>
    /// A hostname from the loaded agents, or the guid text when the host did not return that agent.
    /// It also serves as the sort key for the agent options in the add form.
    /// </summary>
    private string AgentName(Guid id) =>
        _agents.FirstOrDefault(a => a.AgentId == id)?.Hostname ?? id.ToString();

    /// <summary>The name an assignment's target resolves to, for its kind, or the raw target key when it does not resolve.</summary>
    private string TargetName(RestartAssignment a) => a.TargetKind switch
    {
        RestartTargetKind.Agent => Guid.TryParse(a.TargetKey, out var id) ? AgentName(id) : a.TargetKey,
        RestartTargetKind.Collection => _groups.FirstOrDefault(g => g.Kind == ModuleAgentGroupKind.Collection && g.Key == a.TargetKey)?.Name ?? a.TargetKey,
        _ => a.TargetKey
    };

    /// <summary>
    /// Re-validates the role this page loaded with, for the instant a mutation
    /// is about to change something.
    /// <para>
    /// When the role is gone, the management controls and any open confirm
    /// dialog are dropped and a refusal toast is shown.
    /// </para>
    /// </summary>
    private async Task<bool> StillCanManageAsync()
    {
        // The cached flag is checked first. Once `_canManage` is false, the role is not queried
        // again, and every later attempt ends at the refusal toast.
        if (_canManage && await RestartAccess.CanManageAsync(Authorization, AuthState))
        {
            return true;
        }

        // Clearing `_confirmAction` also closes an open delete dialog, because `BuildRenderTree`
        // needs it to be non-null to draw the dialog.
        _canManage = false;
        _confirmAction = null;
        Toasts.ShowError(Localizer["Restart.Error.NotAuthorized"]);
        return false;
    }

    /// <summary>
    /// Loads the policies, the assignments, the agent groups, the agents and
    /// the fleet status.
    /// <para>
    /// Any read can throw. On failure the lists are emptied, the page says it
    /// could not load, and <c>_loaded</c> still flips so the Loading state
    /// cannot stick.
    /// </para>
    /// </summary>
    private async Task LoadAsync()
    {
        // The outer try/finally only makes sure `_loaded` flips. The inner try decides between the
        // fetched data and the empty defaults.
        try
        {
            IReadOnlyList<RestartPolicyRecord> fetchedPolicies;
            IReadOnlyList<RestartAssignment> fetchedAssignments;
            IReadOnlyList<ModuleAgentGroup> fetchedGroups;
            IReadOnlyList<ModuleAgentInfo> fetchedAgents;

            // If any step throws, the catch overwrites all five fields with empty collections. So
            // a failure midway never leaves freshly read policies next to stale assignments or
            // groups.
            try
            {
                // Assignments must be read before the agent ids are collected below, because the
                // agent targets are taken from them.
                fetchedPolicies = await Store.GetPoliciesAsync();
                _policies = fetchedPolicies;
                fetchedAssignments = await Store.GetAssignmentsAsync();
                _assignments = fetchedAssignments;

                // Agent groups, through the host bridge: a group only labels
                // what an assignment points at.
                fetchedGroups = await Host.GetAgentGroupsAsync();
                _groups = fetchedGroups;

                // The connected agents plus every agent an assignment names,
                // whether or not it is connected. An agent the host no longer
                // knows does not come back, and the page falls back to the guid.
                HashSet<Guid> agentIds = Host.GetConnectedAgentIds().ToHashSet();
                // Example: the connected agents are {A, B} and the Agent assignments target "B"
                // and "C", so the set becomes {A, B, C}, with the HashSet dropping the duplicate
                // B. A target key that is not a guid is skipped.
                foreach (var assignment in _assignments.Where(a => a.TargetKind == RestartTargetKind.Agent))
                {
                    if (Guid.TryParse(assignment.TargetKey, out var id))
                    {
                        agentIds.Add(id);
                    }
                }
                fetchedAgents = await Host.GetAgentsAsync(agentIds);
                _agents = fetchedAgents;
                // Kept as requested, not narrowed to the agents the host returned, so an unknown
                // assigned agent still appears in the target picker under its guid.
                _agentIds = agentIds;
                // Reset on success, so a reload after an earlier failure removes the warning
                // again.
                _loadFailed = false;

                // `LoadFleetAsync` catches its own errors, so a failed fleet read hides the tiles
                // but does not mark the page as failed.
                await LoadFleetAsync();
            }
            catch (Exception ex)
            {
                // empty defaults
                RestartPolicyRecord[] emptyPolicies = [];
                RestartAssignment[] emptyAssignments = [];
                ModuleAgentGroup[] emptyGroups = [];
                ModuleAgentInfo[] emptyAgents = [];
                IReadOnlyCollection<Guid> emptyIds = [];

                // Fresh empty arrays replace whatever the partial reads above had already stored.
                _policies = emptyPolicies;
                _assignments = emptyAssignments;
                _groups = emptyGroups;
                _agents = emptyAgents;
                _agentIds = emptyIds;
                Logger.LogWarning("Restart policies load failed ({Error})", ex.GetType().Name);
                _loadFailed = true;
            }
        }
        finally
        {
            // Set in `finally`, so the same holds for exceptions the inner catch does not handle.
            _loaded = true;
        }
    }

    /// <summary>
    /// One current fleet status snapshot for the progress tiles - and again
    /// on every update the live watcher pushes.
    /// <para>
    /// A failed read hides the tiles instead of failing the page.
    /// </para>
    /// </summary>
    private async Task LoadFleetAsync()
    {
        try
        {
            // Called from `LoadAsync` and from the watcher callback. Each call replaces the
            // snapshot as a whole.
            _fleet = await FleetService.GetAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Restart fleet load failed ({Error})", ex.GetType().Name);
            // Cleared rather than left stale, so the tiles disappear and the agent counts fall
            // back to 0 instead of showing an old snapshot.
            _fleet = null;
        }
    }

    /// <summary>
    /// Handles the checkbox's change event. It sends the wanted value to the service and takes the
    /// switch state only from the saved settings the service returns.
    /// </summary>
    private async Task ToggleEnforcementAsync(ChangeEventArgs e)
    {
        // A checkbox reports a bool; anything else counts as off.
        var wanted = e.Value is true;

        // _toggleCount re-keys the checkbox on the next render, so it shows
        // the recorded value. _switching swallows a flip while a save is in
        // flight, and a flip to the value already on record does nothing.
        _toggleCount++;
        // The cheap checks run before the role query. Example: with enforcement already true on
        // record, an event reporting true returns here with no authorization call and no toast.
        if (_switching || wanted == _enforcement || !await StillCanManageAsync())
        {
            return;
        }

        // Besides ignoring new flips, this also renders the checkbox disabled until the save ends.
        _switching = true;
        try
        {
            // _enforcement is set from what the service saved, not from the
            // request, so a failed save leaves the switch on the recorded value.
            var settings = await Service.SaveSettingsAsync(new RestartSettingsRequest(wanted, null), _username);
            _enforcement = settings.EnforcementEnabled;
            // The success toast shows only after the service returned settings, never on the
            // request alone.
            Toasts.ShowSuccess(Localizer["Restart.Saved"]);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Restart enforcement toggle failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Restart.Error.SaveFailed"]);
        }
        finally
        {
            // Cleared in `finally`, so a failed save cannot leave the switch disabled.
            _switching = false;
        }
    }

    /// <summary>
    /// Creates an assignment from the two picks. Incomplete or unparseable picks return silently,
    /// which matches the add button being disabled while either pick is empty.
    /// </summary>
    private async Task AddAssignmentAsync()
    {
        // Example: `_pickedPolicy` "" fails the parse and returns, while "42" continues with
        // policy id 42.
        if (!_canManage || _adding || !long.TryParse(_pickedPolicy, out var policyId))
        {
            return;
        }

        // "<kind>:<key>" - a group kind carries the group key, the Agent kind
        // the agent's guid.
        var parts = _pickedTarget.Split(':', 2);
        // Splitting at most in two keeps any later colons inside the key: "Collection:a:b" gives
        // kind "Collection" and key "a:b". The role check comes last, so malformed input does not
        // show the refusal toast.
        if (parts.Length != 2 || !Enum.TryParse<RestartTargetKind>(parts[0], out var kind) || !await StillCanManageAsync())
        {
            return;
        }

        _adding = true;
        try
        {
            // The target key is passed on as text. For agents, that is the guid text built by the
            // form.
            await Service.CreateAssignmentAsync(new RestartAssignmentRequest(policyId, kind, parts[1]), _username);

            // The picks are cleared only on success. On failure they stay selected, so the same
            // add can be retried.
            _pickedPolicy = "";
            _pickedTarget = "";
            Toasts.ShowSuccess(Localizer["Restart.Saved"]);
            // The reload shows the new row with whatever priority the service assigned to it.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Restart assignment create failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Restart.Error.SaveFailed"]);
        }
        finally
        {
            _adding = false;
        }
    }

    /// <summary>
    /// Moves one assignment one place, by swapping it with its neighbour in
    /// the whole visible order and submitting that order. The reload then
    /// shows what is on record.
    /// </summary>
    private async Task MoveAsync(long id, int direction)
    {
        // Swaps by position in the loaded list. Example: ids [7, 3, 9] with id 3 and direction -1
        // gives index 1 and neighbour 0, and the submitted order is [3, 7, 9].
        var order = _assignments.Select(a => a.Id).ToList();
        var index = order.IndexOf(id);
        var neighbour = index + direction;
        // Returns when the id is not in the list (index -1), when the first row moves up, or when
        // the last row moves down. These are the same cases the row buttons disable.
        if (!_canManage || index < 0 || neighbour < 0 || neighbour >= order.Count || !await StillCanManageAsync())
        {
            return;
        }

        (order[index], order[neighbour]) = (order[neighbour], order[index]);

        try
        {
            // A false result from the service is reported with the same toast as an exception.
            if (!await Service.ReorderAsync(order, _username))
            {
                Toasts.ShowError(Localizer["Restart.Error.ReorderFailed"]);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Restart assignment {AssignmentId} reorder failed ({Error})", id, ex.GetType().Name);
            Toasts.ShowError(Localizer["Restart.Error.ReorderFailed"]);
        }

        // Outside the try, so the list is re-read after success, a refused reorder or a failure
        // alike.
        await LoadAsync();
    }

    /// <summary>
    /// Only opens the dialog. The delete itself is deferred in `_confirmAction` until `DeleteAsync`
    /// runs it, and the lambda reads `_username` at that moment.
    /// </summary>
    private void ConfirmPolicy(RestartPolicyRecord policy)
    {
        _confirmTitle = Localizer["Restart.Policies.DeleteTooltip"];
        _confirmBody = Localizer["Restart.Confirm.DeletePolicy"];
        _confirmSubject = policy.Name;
        _confirmAction = () => Service.DeletePolicyAsync(policy.Id, _username);
    }

    private void ConfirmAssignment(RestartAssignment assignment)
    {
        _confirmTitle = Localizer["Restart.Assignments.DeleteTooltip"];
        _confirmBody = Localizer["Restart.Confirm.DeleteAssignment"];
        // The subject names both ends of the assignment, for example "<policy name> - <target
        // name>", using the same fallbacks as the table: "#<id>" for an unknown policy and the raw
        // key for an unresolved target.
        _confirmSubject = PolicyName(assignment.PolicyId) + " - " + TargetName(assignment);
        _confirmAction = () => Service.DeleteAssignmentAsync(assignment.Id, _username);
    }

    private async Task DeleteAsync()
    {
        // A local copy, because `StillCanManageAsync` and the `finally` below both clear the
        // field.
        var action = _confirmAction;
        if (action is null || _deleting)
        {
            return;
        }

        // Raised before the role check, so a second click while it is awaiting deletes nothing.
        _deleting = true;
        // When the role is gone, `StillCanManageAsync` has already closed the dialog, so only the
        // flag needs resetting here.
        if (!await StillCanManageAsync())
        {
            _deleting = false;
            return;
        }

        try
        {
            // True means the record was deleted, false means it was no longer there. Either way
            // the reload below shows the current rows.
            if (await action())
            {
                Toasts.ShowSuccess(Localizer["Restart.Deleted"]);
            }
            else
            {
                Toasts.ShowError(Localizer["Restart.Error.NotFound"]);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Restart delete failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Restart.Error.SaveFailed"]);
        }
        finally
        {
            // Cleared in every outcome, so the dialog closes after success, not-found and failure
            // alike.
            _deleting = false;
            _confirmAction = null;
            // The reload makes the rows agree with the record again.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Sequence numbers are literals that are unique across all the helper methods, so the diffing
    /// can match frames between renders. The header and the enforcement switch render even while
    /// loading, the sections only after `_loaded`, and the dialog sits after the page div closes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "restart-page");
        builder.AddAttribute(2, "data-testid", "restart-page");
        builder.AddAttribute(3, StyleScope);

        RenderHeader(builder);
        RenderEnforcement(builder);

        // This can render together with the sections below, because a failed load also sets
        // `_loaded`. The empty placeholders then appear under the warning.
        if (_loadFailed)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "settings-alert warning");
            builder.AddAttribute(54, "role", "status");
            builder.AddAttribute(55, "data-testid", "restart-load-failed");
            builder.AddAttribute(56, StyleScope);
            builder.AddContent(57, Localizer["Restart.Error.LoadFailed"]);
            builder.CloseElement();
        }

        if (_loaded)
        {
            RenderPolicies(builder);
            RenderFleet(builder);
            RenderAssignments(builder);

            // Hidden when there are no policies, since an assignment needs a policy to point at.
            if (_canManage && _policies.Count > 0)
            {
                RenderAssignmentForm(builder);
            }

            builder.OpenElement(372, "p");
            builder.AddAttribute(373, "class", "restart-note");
            builder.AddAttribute(374, StyleScope);
            builder.AddContent(375, Localizer["Restart.Policies.Note"]);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Both conditions are needed: a dialog opened before the role was lost is dropped here,
        // even if `_confirmAction` was not cleared.
        if (_canManage && _confirmAction != null)
        {
            RenderConfirmDialog(builder);
        }
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "restart-section-head");
        builder.AddAttribute(6, StyleScope);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, StyleScope);
        builder.OpenElement(9, "h3");
        builder.AddAttribute(10, StyleScope);
        builder.AddContent(11, Localizer["Restart.Policies.Title"]);
        builder.CloseElement();
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "restart-hint");
        builder.AddAttribute(15, StyleScope);
        builder.AddContent(16, Localizer["Restart.Policies.Intro"]);
        builder.CloseElement();
        builder.CloseElement();

        // Without the role, the header shows only the title and the intro.
        if (_canManage)
        {
            builder.OpenComponent<ActionButton>(17);
            builder.AddComponentParameter(18, "Type", ActionButtonType.Add);
            builder.AddComponentParameter(19, "CustomCssClass", "tac-btn tac-btn-primary");
            builder.AddComponentParameter(20, "CustomLabel", (string)Localizer["Restart.Policies.New"]);
            builder.AddComponentParameter(21, "data-testid", "restart-policy-new");
            builder.AddComponentParameter(22, "Tooltip", (string)Localizer["Restart.Policies.NewTooltip"]);
            // The path is relative, so it resolves against the app's base address, not against the
            // current page.
            builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create(this, () => Nav.NavigateTo("policies/restart/new")));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderEnforcement(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "restart-block");
        builder.AddAttribute(27, "data-testid", "restart-enforcement");
        // Reflects the recorded state, not the checkbox's on-screen state, which can briefly
        // differ until the re-keyed render.
        builder.AddAttribute(28, "data-enabled", _enforcement ? "true" : "false");
        builder.AddAttribute(29, StyleScope);

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "form-group");
        builder.AddAttribute(32, StyleScope);

        builder.OpenElement(33, "label");
        builder.AddAttribute(34, "class", "checkbox-label");
        builder.AddAttribute(35, StyleScope);

        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "type", "checkbox");
        builder.AddAttribute(38, "data-testid", "restart-enforcement-toggle");
        builder.AddAttribute(39, "checked", _enforcement);
        // Disabled for users without the role and while a save is in flight, so
        // `ToggleEnforcementAsync` normally sees neither case.
        builder.AddAttribute(40, "disabled", !_canManage || _switching);
        builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleEnforcementAsync));
        builder.AddAttribute(42, StyleScope);
        builder.SetKey(_toggleCount);
        builder.CloseElement();

        builder.OpenElement(44, "span");
        builder.AddAttribute(45, StyleScope);
        builder.AddContent(46, Localizer["Restart.Enforcement.Enable"]);
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(48, "small");
        builder.AddAttribute(49, "class", "form-hint");
        builder.AddAttribute(50, StyleScope);
        // The hint text is formatted with the lease days read from settings, or 14 when that read
        // did not happen.
        builder.AddContent(51, Localizer.Get("Restart.Enforcement.Hint", _leaseDays));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPolicies(RenderTreeBuilder builder)
    {
        builder.OpenElement(58, "h4");
        builder.AddAttribute(59, StyleScope);
        builder.AddContent(60, Localizer["Restart.Policies.Heading"]);
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "data-testid", "restart-policy-list");
        builder.AddAttribute(64, StyleScope);

        // With no policies, only the placeholder renders, and the table and its header row are
        // skipped entirely.
        if (_policies.Count == 0)
        {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "restart-placeholder");
            builder.AddAttribute(67, "data-testid", "restart-empty");
            builder.AddAttribute(68, StyleScope);
            builder.AddContent(69, Localizer["Restart.Policies.Empty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "restart-table-wrap");
            builder.AddAttribute(72, StyleScope);
            builder.OpenElement(73, "table");
            builder.AddAttribute(74, "class", "restart-table");
            builder.AddAttribute(75, StyleScope);

            builder.OpenElement(76, "thead");
            builder.AddAttribute(77, StyleScope);
            builder.OpenElement(78, "tr");
            builder.AddAttribute(79, StyleScope);
            // Each header cell uses three sequence numbers (start, +1, +2), so the starts are
            // spaced by four: 80 uses 80–82, 84 uses 84–86, and so on. The Actions cell at 107
            // uses 107–109.
            RenderHeaderCell(builder, 80, "Restart.Column.Policy");
            RenderHeaderCell(builder, 84, "Restart.Column.Windows");
            RenderHeaderCell(builder, 88, "Restart.Column.Deadline");
            RenderHeaderCell(builder, 92, "Restart.Column.Servers");
            RenderHeaderCell(builder, 96, "Restart.Column.AssignedTo");
            RenderHeaderCell(builder, 100, "Restart.Column.Agents");
            RenderHeaderCell(builder, 104, "Restart.Column.State");
            if (_canManage)
            {
                RenderHeaderCell(builder, 107, "Restart.Column.Actions");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(111, "tbody");
            builder.AddAttribute(112, StyleScope);
            // Rows follow the store's order. Every row reuses the same sequence numbers from
            // `RenderPolicyRow`.
            foreach (var p in _policies)
            {
                RenderPolicyRow(builder, p);
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one `th` and takes three consecutive sequence numbers from `sequence`. Callers must
    /// leave that gap free.
    /// </summary>
    private void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenElement(sequence, "th");
        builder.AddAttribute(sequence + 1, StyleScope);
        builder.AddContent(sequence + 2, Localizer[key]);
        builder.CloseElement();
    }

    /// <summary>
    /// One table row per policy: name, windows, deadline line, server mode, assigned targets, held
    /// agent count, state, and the edit and delete buttons when the role allows.
    /// </summary>
    private void RenderPolicyRow(RenderTreeBuilder builder, RestartPolicyRecord p)
    {
        builder.OpenElement(113, "tr");
        builder.AddAttribute(114, "data-testid", "restart-policy-row");
        builder.AddAttribute(115, "data-policy", p.Id);
        builder.AddAttribute(116, StyleScope);

        // Name and description.
        builder.OpenElement(117, "td");
        builder.AddAttribute(118, StyleScope);
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "restart-name");
        builder.AddAttribute(121, StyleScope);
        builder.AddContent(122, p.Name);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(p.Description))
        {
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "restart-muted");
            builder.AddAttribute(125, StyleScope);
            builder.AddContent(126, p.Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Restart windows.
        builder.OpenElement(128, "td");
        builder.AddAttribute(129, "class", "restart-vals");
        builder.AddAttribute(130, "data-testid", "restart-policy-windows");
        builder.AddAttribute(131, StyleScope);
        // With no windows, the placeholder shows and the loop below adds nothing. With windows,
        // each one gets its own line.
        if (p.Windows.Count == 0)
        {
            builder.OpenElement(132, "span");
            builder.AddAttribute(133, "class", "restart-muted");
            builder.AddAttribute(134, StyleScope);
            builder.AddContent(135, Localizer["Restart.Policies.NoWindow"]);
            builder.CloseElement();
        }
        foreach (RestartWindow window in p.Windows)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, StyleScope);
            // `RestartDisplay.Window` receives a lookup function, so the window text is built from
            // localized strings.
            builder.AddContent(138, RestartDisplay.Window(window, k => Localizer[k]));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Deadline, notices and snoozes.
        builder.OpenElement(140, "td");
        builder.AddAttribute(141, "class", "restart-vals");
        builder.AddAttribute(142, "data-testid", "restart-policy-deadline");
        builder.AddAttribute(143, StyleScope);
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, StyleScope);
        // Example: `DeadlineHours` 48 formats the deadline string with 48, and null shows the
        // no-deadline text.
        builder.AddContent(146, p.DeadlineHours is int hours
            ? Localizer.Get("Restart.Policies.DeadlineHours", hours)
            : (string)Localizer["Restart.Policies.NoDeadline"]);
        builder.CloseElement();
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "restart-muted");
        builder.AddAttribute(150, StyleScope);
        // The countdown minutes are joined with "/", so [60, 15, 5] becomes "60/15/5" inside the
        // localized notices text.
        builder.AddContent(151, Localizer.Get("Restart.Policies.Notices", string.Join("/", p.CountdownMinutes)));
        builder.AddMarkupContent(152, " · ");
        // Zero snoozes shows the no-snooze text. Otherwise the text is formatted with the snooze
        // count and the snooze length.
        builder.AddContent(153, p.MaxSnoozes == 0
            ? (string)Localizer["Restart.Policies.NoSnooze"]
            : Localizer.Get("Restart.Policies.Snoozes", p.MaxSnoozes, p.SnoozeMinutes));
        builder.CloseElement();
        builder.CloseElement();

        // Server mode.
        builder.OpenElement(155, "td");
        builder.AddAttribute(156, StyleScope);
        builder.OpenElement(157, "span");
        builder.AddAttribute(158, "class", "restart-chip");
        builder.AddAttribute(159, StyleScope);
        // The localization key is built from the enum member's name, so each `ServerMode` value
        // needs a matching "Restart.ServerMode.<name>" entry.
        builder.AddContent(160, Localizer[$"Restart.ServerMode.{p.ServerMode}"]);
        builder.CloseElement();
        builder.CloseElement();

        // Targets this policy is assigned to.
        builder.OpenElement(162, "td");
        builder.AddAttribute(163, "data-testid", "restart-policy-targets");
        builder.AddAttribute(164, StyleScope);
        // Scans all assignments for each policy and keeps the assignment order. The same label
        // serves as the chip's text and its tooltip.
        foreach (var assignment in _assignments.Where(a => a.PolicyId == p.Id))
        {
            var label = Localizer[$"Restart.TargetKind.{assignment.TargetKind}"] + ": " + TargetName(assignment);
            builder.OpenElement(165, "span");
            builder.AddAttribute(166, "class", "restart-chip restart-chip-target");
            builder.AddAttribute(167, "data-testid", "restart-policy-target");
            builder.AddAttribute(168, "title", label);
            builder.AddAttribute(169, StyleScope);
            builder.AddContent(170, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Agents currently held by this policy.
        builder.OpenElement(172, "td");
        builder.AddAttribute(173, "class", "restart-mono");
        builder.AddAttribute(174, "data-testid", "restart-policy-agents");
        builder.AddAttribute(175, StyleScope);
        // A policy missing from `HoldingByPolicy` shows the dictionary's default value, and with
        // no snapshot loaded the cell shows 0.
        builder.AddContent(176, _fleet?.HoldingByPolicy.GetValueOrDefault(p.Id) ?? 0);
        builder.CloseElement();

        // State.
        builder.OpenElement(178, "td");
        builder.AddAttribute(179, StyleScope);
        builder.OpenElement(180, "span");
        builder.AddAttribute(181, "class", "restart-chip " + (p.Enabled ? "chip-on" : "chip-off"));
        builder.AddAttribute(182, StyleScope);
        builder.AddContent(183, Localizer[p.Enabled ? "Restart.Enabled" : "Restart.Disabled"]);
        builder.CloseElement();
        builder.CloseElement();

        if (_canManage)
        {
            builder.OpenElement(184, "td");
            builder.AddAttribute(185, StyleScope);
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "restart-actions");
            builder.AddAttribute(188, StyleScope);

            builder.OpenComponent<ActionButton>(189);
            builder.AddComponentParameter(190, "Type", ActionButtonType.Edit);
            builder.AddComponentParameter(191, "Size", "icon");
            builder.AddComponentParameter(192, "data-testid", "restart-policy-edit");
            builder.AddComponentParameter(193, "Tooltip", (string)Localizer["Restart.Policies.EditTooltip"]);
            // Editing happens on the editor page, whose path comes from
            // `RestartPolicyEditorPage.EditorPath` for this policy id.
            builder.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create(this, () => Nav.NavigateTo(RestartPolicyEditorPage.EditorPath(p.Id))));
            builder.CloseComponent();

            builder.OpenComponent<ActionButton>(196);
            builder.AddComponentParameter(197, "Type", ActionButtonType.Delete);
            builder.AddComponentParameter(198, "Size", "icon");
            builder.AddComponentParameter(199, "data-testid", "restart-policy-delete");
            builder.AddComponentParameter(200, "Tooltip", (string)Localizer["Restart.Policies.DeleteTooltip"]);
            // Opens the confirm dialog. Nothing is deleted on this click.
            builder.AddComponentParameter(201, "OnClick", EventCallback.Factory.Create(this, () => ConfirmPolicy(p)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the fleet heading, a link to the pending list and the tiles, or nothing when no
    /// snapshot is loaded. The field is copied first, so the null check and the use read the same
    /// snapshot.
    /// </summary>
    private void RenderFleet(RenderTreeBuilder builder)
    {
        var fleet = _fleet;
        if (fleet is null)
        {
            return;
        }

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "restart-section-head restart-fleet-head");
        builder.AddAttribute(204, StyleScope);

        builder.OpenElement(205, "div");
        builder.AddAttribute(206, StyleScope);
        builder.OpenElement(207, "h4");
        builder.AddAttribute(208, StyleScope);
        builder.AddContent(209, Localizer["Restart.Fleet.Heading"]);
        builder.CloseElement();
        builder.OpenElement(211, "p");
        builder.AddAttribute(212, "class", "restart-hint");
        builder.AddAttribute(213, StyleScope);
        builder.AddContent(214, Localizer["Restart.Fleet.TilesHint"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ActionButton>(216);
        builder.AddComponentParameter(217, "Type", ActionButtonType.View);
        builder.AddComponentParameter(218, "CustomLabel", (string)Localizer["Restart.Fleet.Open"]);
        builder.AddComponentParameter(219, "data-testid", "restart-fleet-open");
        builder.AddComponentParameter(220, "Tooltip", (string)Localizer["Restart.Fleet.OpenTooltip"]);
        builder.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create(this, () => Nav.NavigateTo("policies/restart/pending")));
        builder.CloseComponent();

        builder.CloseElement();

        // The tiles component gets the whole snapshot and does its own layout.
        builder.OpenComponent<RestartFleetTiles>(223);
        builder.AddComponentParameter(224, "Fleet", fleet);
        builder.CloseComponent();
    }

    private void RenderAssignments(RenderTreeBuilder builder)
    {
        builder.OpenElement(225, "h4");
        builder.AddAttribute(226, StyleScope);
        builder.AddContent(227, Localizer["Restart.Assignments.Title"]);
        builder.CloseElement();

        builder.OpenElement(229, "p");
        builder.AddAttribute(230, "class", "restart-hint");
        builder.AddAttribute(231, StyleScope);
        builder.AddContent(232, Localizer["Restart.Assignments.Hint"]);
        builder.CloseElement();

        // Returns early, so with no assignments the table is never opened and nothing needs
        // closing.
        if (_assignments.Count == 0)
        {
            builder.OpenElement(233, "p");
            builder.AddAttribute(234, "class", "restart-placeholder");
            builder.AddAttribute(235, "data-testid", "restart-assignment-empty");
            builder.AddAttribute(236, StyleScope);
            builder.AddContent(237, Localizer["Restart.Assignments.Empty"]);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "restart-table-wrap");
        builder.AddAttribute(240, StyleScope);
        builder.OpenElement(241, "table");
        builder.AddAttribute(242, "class", "restart-table");
        builder.AddAttribute(243, StyleScope);

        builder.OpenElement(244, "thead");
        builder.AddAttribute(245, StyleScope);
        builder.OpenElement(246, "tr");
        builder.AddAttribute(247, StyleScope);
        RenderHeaderCell(builder, 248, "Restart.Column.Priority");
        RenderHeaderCell(builder, 252, "Restart.Column.Policy");
        RenderHeaderCell(builder, 256, "Restart.Column.AssignedTo");
        if (_canManage)
        {
            RenderHeaderCell(builder, 259, "Restart.Column.Actions");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(263, "tbody");
        builder.AddAttribute(264, StyleScope);
        // Rows render in `_assignments` order, the same order `MoveAsync` swaps within and
        // submits.
        foreach (var a in _assignments)
        {
            builder.OpenElement(265, "tr");
            builder.AddAttribute(266, "data-testid", "restart-assignment-row");
            builder.AddAttribute(267, "data-assignment", a.Id);
            builder.AddAttribute(268, StyleScope);

            builder.OpenElement(269, "td");
            builder.AddAttribute(270, "class", "restart-mono");
            builder.AddAttribute(271, StyleScope);
            // The priority is shown as stored. The up and down buttons change it only through the
            // service and the reload that follows.
            builder.AddContent(272, a.Priority);
            builder.CloseElement();

            builder.OpenElement(274, "td");
            builder.AddAttribute(275, StyleScope);
            builder.AddContent(276, PolicyName(a.PolicyId));
            builder.CloseElement();

            builder.OpenElement(278, "td");
            builder.AddAttribute(279, StyleScope);
            builder.OpenElement(280, "span");
            builder.AddAttribute(281, "class", "restart-chip");
            builder.AddAttribute(282, StyleScope);
            builder.AddContent(283, Localizer[$"Restart.TargetKind.{a.TargetKind}"]);
            builder.CloseElement();
            builder.AddContent(284, " ");
            builder.AddContent(285, TargetName(a));
            builder.CloseElement();

            if (_canManage)
            {
                builder.OpenElement(286, "td");
                builder.AddAttribute(287, StyleScope);
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "restart-actions");
                builder.AddAttribute(290, StyleScope);

                builder.OpenComponent<ActionButton>(291);
                builder.AddComponentParameter(292, "Type", ActionButtonType.MoveUp);
                builder.AddComponentParameter(293, "Size", "icon");
                builder.AddComponentParameter(294, "data-testid", "restart-assignment-up");
                // The first row cannot move up and the last cannot move down. With a single row,
                // both buttons are disabled.
                builder.AddComponentParameter(295, "Disabled", a.Id == _assignments[0].Id);
                builder.AddComponentParameter(296, "Tooltip", (string)Localizer["Restart.Assignments.MoveUpTooltip"]);
                // `a` is a fresh variable on each loop pass, so each button's lambda moves its own
                // row's id.
                builder.AddComponentParameter(297, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(a.Id, -1)));
                builder.CloseComponent();

                builder.OpenComponent<ActionButton>(299);
                builder.AddComponentParameter(300, "Type", ActionButtonType.MoveDown);
                builder.AddComponentParameter(301, "Size", "icon");
                builder.AddComponentParameter(302, "data-testid", "restart-assignment-down");
                builder.AddComponentParameter(303, "Disabled", a.Id == _assignments[_assignments.Count - 1].Id);
                builder.AddComponentParameter(304, "Tooltip", (string)Localizer["Restart.Assignments.MoveDownTooltip"]);
                builder.AddComponentParameter(305, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(a.Id, 1)));
                builder.CloseComponent();

                builder.OpenComponent<ActionButton>(307);
                builder.AddComponentParameter(308, "Type", ActionButtonType.Delete);
                builder.AddComponentParameter(309, "Size", "icon");
                builder.AddComponentParameter(310, "data-testid", "restart-assignment-delete");
                builder.AddComponentParameter(311, "Tooltip", (string)Localizer["Restart.Assignments.DeleteTooltip"]);
                builder.AddComponentParameter(312, "OnClick", EventCallback.Factory.Create(this, () => ConfirmAssignment(a)));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the two pickers and the add button. The selects are bound by hand: the value comes
    /// from the field and `onchange` writes it back, with no two-way binding.
    /// </summary>
    private void RenderAssignmentForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "restart-assignment-form");
        builder.AddAttribute(315, "data-testid", "restart-assignment-form");
        builder.AddAttribute(316, StyleScope);

        // Policy picker.
        builder.OpenElement(317, "select");
        builder.AddAttribute(318, "class", "form-control");
        builder.AddAttribute(319, "data-testid", "restart-assignment-policy");
        builder.AddAttribute(320, "aria-label", Localizer["Restart.Assignments.PickPolicy"]);
        builder.AddAttribute(321, "value", _pickedPolicy);
        builder.AddAttribute(322, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _pickedPolicy = e.Value?.ToString() ?? string.Empty; }));
        builder.AddAttribute(323, StyleScope);
        builder.OpenElement(324, "option");
        builder.AddAttribute(325, "value");
        // The empty placeholder option stays selected until a policy is picked, and again after a
        // successful add clears `_pickedPolicy`.
        builder.AddAttribute(326, "selected", _pickedPolicy.Length == 0);
        builder.AddAttribute(327, StyleScope);
        builder.AddContent(328, Localizer["Restart.Assignments.PickPolicy"]);
        builder.CloseElement();
        foreach (var policy in _policies)
        {
            builder.OpenElement(329, "option");
            builder.AddAttribute(330, "value", policy.Id);
            // Compares against the id text, which is the same text that `long.TryParse` in
            // `AddAssignmentAsync` reads back.
            builder.AddAttribute(331, "selected", _pickedPolicy == policy.Id.ToString());
            builder.AddAttribute(332, StyleScope);
            builder.AddContent(333, policy.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Target picker: "<kind>:<key>" per group kind, then the agents.
        builder.OpenElement(335, "select");
        builder.AddAttribute(336, "class", "form-control");
        builder.AddAttribute(337, "data-testid", "restart-assignment-target");
        builder.AddAttribute(338, "aria-label", Localizer["Restart.Assignments.PickTarget"]);
        builder.AddAttribute(339, "value", _pickedTarget);
        builder.AddAttribute(340, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _pickedTarget = e.Value?.ToString() ?? string.Empty; }));
        builder.AddAttribute(341, StyleScope);
        builder.OpenElement(342, "option");
        builder.AddAttribute(343, "value");
        builder.AddAttribute(344, "selected", _pickedTarget.Length == 0);
        builder.AddAttribute(345, StyleScope);
        builder.AddContent(346, Localizer["Restart.Assignments.PickTarget"]);
        builder.CloseElement();

        // Collection groups come first, then Tag groups, and each optgroup renders even when it is
        // empty. The kind prefix is a `ModuleAgentGroupKind` name that `AddAssignmentAsync` parses
        // as a `RestartTargetKind`, so adding only works for kinds whose names exist in both
        // enums.
        foreach (var kind in new[] { ModuleAgentGroupKind.Collection, ModuleAgentGroupKind.Tag })
        {
            builder.OpenElement(347, "optgroup");
            builder.AddAttribute(348, "label", Localizer[$"Restart.TargetKind.{kind}"]);
            builder.AddAttribute(349, StyleScope);
            foreach (var group in _groups.Where(g => g.Kind == kind))
            {
                var value = $"{kind}:{group.Key}";
                builder.OpenElement(350, "option");
                builder.AddAttribute(351, "value", value);
                builder.AddAttribute(352, "selected", _pickedTarget == value);
                builder.AddAttribute(353, StyleScope);
                builder.AddContent(354, group.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(355, "optgroup");
        builder.AddAttribute(356, "label", Localizer["Restart.TargetKind.Agent"]);
        builder.AddAttribute(357, StyleScope);
        // Agents are sorted by display name, ignoring case. Ids with no hostname sort by their
        // guid text.
        foreach (var agentId in _agentIds.OrderBy(AgentName, StringComparer.OrdinalIgnoreCase))
        {
            // The default guid text, which `Guid.TryParse` accepts again when `TargetName` and
            // `LoadAsync` read the stored key.
            var value = $"Agent:{agentId}";
            builder.OpenElement(358, "option");
            builder.AddAttribute(359, "value", value);
            builder.AddAttribute(360, "selected", _pickedTarget == value);
            builder.AddAttribute(361, StyleScope);
            builder.AddContent(362, AgentName(agentId));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<ActionButton>(364);
        builder.AddComponentParameter(365, "Type", ActionButtonType.Add);
        builder.AddComponentParameter(366, "Size", "icon");
        builder.AddComponentParameter(367, "data-testid", "restart-assignment-add");
        builder.AddComponentParameter(368, "Tooltip", (string)Localizer["Restart.Assignments.AddTooltip"]);
        // The button shows loading while `_adding` is set, and stays disabled until both pickers
        // hold a value.
        builder.AddComponentParameter(369, "IsLoading", _adding);
        builder.AddComponentParameter(370, "Disabled", _pickedPolicy.Length == 0 || _pickedTarget.Length == 0);
        builder.AddComponentParameter(371, "OnClick", EventCallback.Factory.Create(this, AddAssignmentAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// A modal with the stored title, body and subject. Cancel clears `_confirmAction`, and OK runs
    /// `DeleteAsync`.
    /// </summary>
    private void RenderConfirmDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "modal-overlay tac-modal-overlay");
        builder.AddAttribute(378, StyleScope);

        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "class", "modal tac-modal");
        builder.AddAttribute(381, "data-testid", "restart-confirm-dialog");
        builder.AddAttribute(382, "role", "dialog");
        builder.AddAttribute(383, "aria-modal", "true");
        // The title also serves as the dialog's accessible name.
        builder.AddAttribute(384, "aria-label", _confirmTitle);
        builder.AddAttribute(385, StyleScope);

        builder.OpenElement(386, "div");
        builder.AddAttribute(387, "class", "modal-header tac-modal-head");
        builder.AddAttribute(388, StyleScope);
        builder.OpenElement(389, "h3");
        builder.AddAttribute(390, StyleScope);
        builder.AddContent(391, _confirmTitle);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(393, "div");
        builder.AddAttribute(394, "class", "modal-body tac-modal-body");
        builder.AddAttribute(395, StyleScope);
        builder.OpenElement(396, "p");
        builder.AddAttribute(397, StyleScope);
        builder.AddContent(398, _confirmBody);
        builder.CloseElement();
        builder.OpenElement(400, "strong");
        builder.AddAttribute(401, StyleScope);
        builder.AddContent(402, _confirmSubject);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "modal-footer tac-modal-foot");
        builder.AddAttribute(406, StyleScope);

        builder.OpenComponent<ActionButton>(407);
        builder.AddComponentParameter(408, "Type", ActionButtonType.Cancel);
        builder.AddComponentParameter(409, "data-testid", "restart-confirm-cancel");
        // Disabled during a delete, so the dialog cannot be closed while `DeleteAsync` is still
        // awaiting the service.
        builder.AddComponentParameter(410, "Disabled", _deleting);
        // Clearing the action alone closes the dialog on the next render. The title, body and
        // subject keep their old text until the next confirm overwrites them.
        builder.AddComponentParameter(411, "OnClick", EventCallback.Factory.Create(this, () => { _confirmAction = null; }));
        builder.CloseComponent();

        builder.OpenComponent<ActionButton>(413);
        builder.AddComponentParameter(414, "Type", ActionButtonType.Delete);
        builder.AddComponentParameter(415, "data-testid", "restart-confirm-ok");
        builder.AddComponentParameter(416, "IsLoading", _deleting);
        // `DeleteAsync` ignores a click while `_deleting` is set, so a second OK during a delete
        // does nothing.
        builder.AddComponentParameter(417, "OnClick", EventCallback.Factory.Create(this, DeleteAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
