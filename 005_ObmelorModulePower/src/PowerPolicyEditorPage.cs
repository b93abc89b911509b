using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
/// The full create/edit surface for a policy: identity, the enable toggle, a "Managed" notice, and
/// the settings grid, reached from a row's edit button (<c>/editor/{id}</c>).
/// A nonexistent id or an unauthorized visitor is refused with one reason each, and
/// the save re-checks the manage gate at click time - navigating here is not the permission.
/// </summary>
[Authorize]
[Route("/policies/power/editor/{PolicyId:long}")]
[Route("/settings/agent/power/editor/{PolicyId:long}")]
public class PowerPolicyEditorPage : ComponentBase
{
    /// <summary>Where this surface lives; the list and the editor paths hang off it.</summary>
    internal const string BasePath = "policies/power";

    /// <summary>
    /// Old root-level path, kept as an alias: a surviving bookmark is redirected to the same place
    /// under <see cref="BasePath"/> rather than landing on a dead end.
    /// </summary>
    internal const string OldBasePath = "settings/agent/power";

    internal const string NewPath = BasePath + "/new";

    internal static string EditorPath(long policyId) => $"{BasePath}/editor/{policyId}";


    [Parameter] public long? PolicyId { get; set; }

    [Inject] private ILogger<PowerPolicyEditorPage> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IAuditProvider Audit { get; set; } = null!;
    [Inject] private IModuleToasts Toasts { get; set; } = null!;
    [Inject] private IPowerSettingsStore Settings { get; set; } = null!;
    [Inject] private IPowerPolicyStore Store { get; set; } = null!;

    private string _username = "unknown";

    // null until the authorization decision has arrived - never assume allowed or denied before it's known.
    private bool? _allowed;

    // Three deliberately distinct states: loaded, load failed, not found - a failed load must never
    // read as "no such policy", nor the opposite.
    private bool _loaded;
    private bool _loadFailed;
    private bool _notFound;

    // Form fields - the visitor's intent. `_enabled` defaults ON.
    private string _name = "";
    private string _description = "";
    private bool _enabled = true;
    private bool _saving;
    private bool _autoConverge;

    // The policy list, loaded for the page's own duplicate-name check; the store's check on save stays
    // the authority if this list is out of date.
    private IReadOnlyList<PowerPolicy> _policies = Array.Empty<PowerPolicy>();

    private Dictionary<string, PowerValue> _values = new(StringComparer.Ordinal);

    // A validation (rules/duplicate name) or store failure stays ON this page with the visitor's input
    // intact - never a catch that navigates away or silently drops it.
    private string? _formError;

    /// <summary>The title names the action the page serves - create is not edit.</summary>
    private string TitleKey => PolicyId.HasValue ? "Power.Settings.Form.EditTitle" : "Power.Settings.Form.CreateTitle";

    protected override async Task OnInitializedAsync()
    {
        // A surviving bookmark navigation at the old settings URL is redirected to the new path,
        // never a permanent dead end - before the authorization, not-found, or load work below.
        var route = Nav.ToBaseRelativePath(Nav.Uri);
        // The trailing slash is part of the match, so a bare "settings/agent/power" with nothing
        // after it is not redirected here.
        if (route.StartsWith(OldBasePath + "/", StringComparison.OrdinalIgnoreCase))
        {
            // Strips only the old prefix and keeps the rest, so "settings/agent/power/editor/7"
            // becomes "policies/power/editor/7". Replace keeps the dead URL out of browser
            // history.
            Nav.NavigateTo(BasePath + route[OldBasePath.Length..], forceLoad: false, replace: true);
            return;
        }

        // A settings-read failure must never paint loaded defaults, and saving those over the stored
        // values would erase them - so a failed load shows its failure line in place of the form.
        try
        {
            var state = await AuthState.GetAuthenticationStateAsync();
            _username = state.User.Identity?.Name ?? "unknown";

            // The manage gate; the save checks it again at click time.
            bool allowed = await PowerAccess.CanManageAsync(Authorization, AuthState);
            _allowed = allowed;
            if (!allowed) return;

            _autoConverge = (await Settings.GetAsync(CancellationToken.None)).AutoConvergeEnabled;

            // The LIST is needed too - it is the duplicate-name comparison's corpus.
            _policies = await Store.GetPoliciesAsync(CancellationToken.None);

            // Create has no id to look up, so it stops after loading the list and leaves the name,
            // description and enabled fields at their defaults.
            if (PolicyId is not { } policyId)
            {
                // Create: `_values` stays empty.
                return;
            }

            // The policy is found in the list already loaded for the name check rather than by a
            // second store read, so a missing id means it was absent when the list was read.
            var policy = _policies.FirstOrDefault(p => p.Id == policyId);
            if (policy is null)
            {
                _notFound = true;
                return;
            }

            _name = policy.Name;
            _description = policy.Description ?? "";
            _enabled = policy.Enabled;

            // A copy, never the policy's own dictionary - the grid writes into this one.
            _values = new Dictionary<string, PowerValue>(policy.Values, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, in the same way as the save failure below.
            Logger.LogWarning("Power policy editor load failed ({Error})", ex.GetType().Name);
            _loadFailed = true;
        }
        finally
        {
            // Set on every path, including denial and failure, so rendering never waits on a flag
            // that the early returns would leave unset.
            _loaded = true;
        }
    }

    private void Back() => Nav.NavigateTo(BasePath, forceLoad: false, replace: false);

    /// <summary>
    /// The page's one save: the create and edit surfaces share it. The rules run here first (cheap, and no
    /// reason to round-trip a value that cannot be stored), then the store's own duplicate-name check is the
    /// authority - the list this page held may have been out of date. A conflict keeps the page open with
    /// every field intact, the visitor fixes the name and saves again; success shows a toast and returns
    /// to the list.
    /// </summary>
    private async Task SaveAsync()
    {
        // Guards against a second click while a save is still awaiting the store; the flag is
        // cleared in the finally block whatever the outcome.
        if (_saving) return;
        // A previous error is cleared first, so a message shown after this click always belongs to
        // this attempt.
        _formError = null;

        // The name is trimmed before the rules and the duplicate check see it. An all-whitespace
        // description is stored as null rather than as an empty string.
        var request = new PowerPolicyRequest(
            _name.Trim(),
            string.IsNullOrWhiteSpace(_description) ? null : _description.Trim(),
            _enabled,
            _values);

        // The full rule gate before the name comparison - a bad value is named inline and the visitor's
        // other inputs are kept.
        PowerInputProblem? problem = PowerPolicyRules.Check(request);
        if (problem is not null)
        {
            // The rule's error code becomes part of the localization key, so each code it can
            // return needs a matching "Power.Settings.Error.<code>" entry.
            _formError = Localizer[$"Power.Settings.Error.{problem.Error}"];
            return;
        }

        // The page's own list check, through the rules' name comparison; the store's duplicate catch below
        // stays as the authority if the list is out of date.
        if (_policies.Any(p => p.Id != PolicyId && PowerPolicyRules.SameName(p.Name, request.Name)))
        {
            _formError = Localizer["Power.Settings.Error.NameTaken"];
            return;
        }

        _saving = true;
        // The gate runs after local validation but before any store write, so a revoked visitor
        // never reaches the store.
        if (!await PowerAccess.CanManageAsync(Authorization, AuthState))
        {
            // Revoked since the page loaded: show the gated line now.
            _allowed = false;
            Toasts.ShowError(Localizer["Power.Settings.Error.NotAuthorized"]);
            _saving = false;
            return;
        }

        try
        {
            if (PolicyId is { } policyId)
            {
                // DateTime.Now is local server time, not UTC.
                var updated = await Store.UpdatePolicyAsync(policyId, request, _username, DateTime.Now, CancellationToken.None);

                // Gone between the load and this click - refuse with the one reason, harmless (nothing half-written).
                if (updated is null)
                {
                    _formError = Localizer["Power.Settings.Error.NotFound"];
                    return;
                }

                // The audit row is written only after the store call returned, so it always
                // describes a change that was saved.
                await AuditAsync(PowerAudit.Policy("Update", updated, _username));
            }
            else
            {
                var created = await Store.CreatePolicyAsync(request, _username, DateTime.Now, CancellationToken.None);
                await AuditAsync(PowerAudit.Policy("Create", created, _username));
            }

            Toasts.ShowSuccess(Localizer["Power.Settings.Saved"]);
            // Navigation happens only on success; every error path returns or falls into a catch
            // that keeps the visitor's input on the page.
            Back();
        }
        catch (PowerDuplicatePolicyNameException)
        {
            // The AUTHORITY's catch - it covers a stale page (another visitor saved this name since the load).
            _formError = Localizer["Power.Settings.Error.NameTaken"];
        }
        catch (Exception ex)
        {
            // Type name only - an exception's message may carry store details, and a rethrow would land
            // on the Blazor circuit's unhandled-exception path.
            Logger.LogWarning("Power policy save failed ({Error})", ex.GetType().Name);
            _formError = Localizer["Power.Settings.Error.SaveFailed"];
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>Record the visitor's AUTHORED action. A failed write is logged and swallowed - the
    /// operation it audits already landed, and the toast speaks to that, not to the journal.</summary>
    private async Task AuditAsync(AuditEvent row)
    {
        try
        {
            await Audit.LogAsync(row, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Unlike the load and save logs, this passes the full exception.
            Logger.LogError(ex, "Power: the {EventType} audit row could not be written", row.EventType);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title =>
        {
            title.AddContent(2, Localizer[TitleKey]);
            title.AddContent(3, " - Obmelor");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-section power-editor-page");

        // Permission is checked first: a denied visitor sees only this line even if the load also
        // failed. While _allowed is null, no branch matches and only the page title and an empty
        // section render.
        if (_allowed == false)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "settings-alert warning");
            builder.AddAttribute(8, "role", "alert");
            builder.AddAttribute(9, "data-testid", "power-no-permission");
            builder.AddContent(10, Localizer["Power.Settings.Error.NotAuthorized"]);
            builder.CloseElement();
        }
        else if (_allowed == true && _loadFailed)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "settings-alert warning");
            builder.AddAttribute(13, "role", "status");
            builder.AddAttribute(14, "data-testid", "power-editor-load-failed");
            builder.AddContent(15, Localizer["Power.Settings.Error.LoadFailed"]);
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "power-actions");
            builder.OpenComponent<ActionButton>(18);
            builder.AddComponentParameter(19, "Type", ActionButtonType.Cancel);
            builder.AddComponentParameter(20, "data-testid", "power-policy-cancel");
            builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create(this, Back));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_allowed == true && _notFound)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "settings-alert warning");
            builder.AddAttribute(24, "role", "alert");
            builder.AddAttribute(25, "data-testid", "power-editor-not-found");
            builder.AddContent(26, Localizer["Power.Settings.Error.NotFound"]);
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "power-actions");
            builder.OpenComponent<ActionButton>(29);
            builder.AddComponentParameter(30, "Type", ActionButtonType.Cancel);
            builder.AddComponentParameter(31, "data-testid", "power-policy-cancel");
            builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create(this, Back));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_allowed == true && _loaded)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "power-policy-form");
            builder.AddAttribute(35, "data-testid", "power-policy-form");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "section-header");
            builder.OpenElement(38, "h3");
            builder.AddContent(39, Localizer[TitleKey]);
            builder.CloseElement();
            builder.CloseElement();

            // The notice appears only when auto-converge is off in the module settings.
            if (!_autoConverge)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "settings-alert info");
                builder.AddAttribute(42, "role", "status");
                builder.AddAttribute(43, "data-testid", "power-autoconverge-notice");
                builder.OpenElement(44, "span");
                builder.AddContent(45, Localizer["Power.Settings.AutoConverge.EditorNotice"]);
                builder.OpenElement(46, "a");
                builder.AddAttribute(47, "href", "/policies/power");
                builder.AddContent(48, Localizer["Power.Settings.AutoConverge.EditorNoticeLink"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "power-fields");

            builder.OpenElement(51, "label");
            builder.AddAttribute(52, "class", "tac-field");
            builder.AddContent(53, Localizer["Power.Settings.Form.Name"]);
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "class", "form-control");
            builder.AddAttribute(56, "type", "text");
            builder.AddAttribute(57, "data-testid", "power-policy-name");
            // These maxlength limits constrain the browser input only. PowerPolicyRules.Check runs
            // on save regardless.
            builder.AddAttribute(58, "maxlength", 100);
            builder.AddAttribute(59, "value", _name);
            builder.AddAttribute(60, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _name = e.Value?.ToString() ?? string.Empty));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "label");
            builder.AddAttribute(62, "class", "tac-field");
            builder.AddContent(63, Localizer["Power.Settings.Form.Description"]);
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "class", "form-control");
            builder.AddAttribute(66, "type", "text");
            builder.AddAttribute(67, "data-testid", "power-policy-description");
            builder.AddAttribute(68, "maxlength", 500);
            builder.AddAttribute(69, "value", _description);
            builder.AddAttribute(70, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _description = e.Value?.ToString() ?? string.Empty));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "form-group");
            builder.OpenElement(73, "label");
            builder.AddAttribute(74, "class", "checkbox-label");
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "type", "checkbox");
            builder.AddAttribute(77, "data-testid", "power-policy-enabled");
            builder.AddAttribute(78, "checked", _enabled);
            builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => _enabled = e.Value is bool on && on));
            builder.CloseElement();
            builder.OpenElement(80, "span");
            builder.AddContent(81, Localizer["Power.Settings.Form.Enabled"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(82, "small");
            builder.AddAttribute(83, "class", "form-hint");
            builder.AddContent(84, Localizer["Power.Settings.Form.EnabledHint"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(85, "h4");
            builder.AddContent(86, Localizer["Power.Settings.Form.Managed"]);
            builder.CloseElement();
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "power-hint");
            builder.AddAttribute(89, "data-testid", "power-managed-hint");
            builder.AddContent(90, Localizer["Power.Settings.Form.ManagedHint"]);
            builder.CloseElement();

            builder.OpenComponent<PowerSettingsGrid>(91);
            // The grid receives the page's own dictionary, so its edits go straight into the
            // values that SaveAsync sends.
            builder.AddComponentParameter(92, "Values", _values);
            builder.AddComponentParameter(93, "CanEdit", true);
            // The grid mutates the dictionary in place, so the page is told to re-render rather
            // than given a new value.
            builder.AddComponentParameter(94, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
            builder.CloseComponent();

            if (_formError != null)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "settings-alert warning");
                builder.AddAttribute(97, "data-testid", "power-policy-error");
                builder.AddContent(98, _formError);
                builder.CloseElement();
            }

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "power-actions power-actions-end");

            builder.OpenComponent<ActionButton>(101);
            builder.AddComponentParameter(102, "Type", ActionButtonType.Cancel);
            builder.AddComponentParameter(103, "Size", "icon");
            builder.AddComponentParameter(104, "Tooltip", Localizer["Common.Cancel"]);
            builder.AddComponentParameter(105, "data-testid", "power-policy-cancel");
            // Cancel is disabled during a save so the page does not navigate away while a store
            // call is still running.
            builder.AddComponentParameter(106, "Disabled", _saving);
            builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create(this, Back));
            builder.CloseComponent();

            builder.OpenComponent<ActionButton>(108);
            builder.AddComponentParameter(109, "Type", ActionButtonType.Save);
            builder.AddComponentParameter(110, "Size", "icon");
            builder.AddComponentParameter(111, "Tooltip", Localizer["Common.Save"]);
            builder.AddComponentParameter(112, "data-testid", "power-policy-save");
            builder.AddComponentParameter(113, "IsLoading", _saving);
            builder.AddComponentParameter(114, "OnClick", EventCallback.Factory.Create(this, SaveAsync));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
