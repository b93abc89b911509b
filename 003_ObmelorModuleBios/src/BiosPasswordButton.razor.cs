/*
 * Renders a BIOS password button that opens a modal for setting or removing the BIOS password on
 * one or more agents, picking stored credentials by ID rather than typing values. A click runs
 * OpenAsync, which checks the credentials.use permission, loads the credential list, looks up the
 * escrow record when there is a single target, resets the choices and opens the dialog.
 * BuildRenderTree reads the same private fields the handlers write, so each handler's changes show
 * on the next render. Confirming runs SendAsync, which re-checks bios.password, sends one
 * BiosPasswordChange for all agent IDs through SetManyAsync and sums up the outcomes in a toast.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;

namespace Obmelor.Module.Bios;

public class BiosPasswordButton : ComponentBase
{
    /// <summary>
    /// Sentinel option value for "no current password". It is not a GUID, so Guid.TryParse fails on
    /// it: the current credential ID becomes null and the last BiosPasswordChange argument becomes
    /// true.
    /// </summary>
    private const string NoneValue = "none";

    /// <summary>
    /// Target agents. With zero, the bulk button is disabled and OpenAsync returns at once. With
    /// exactly one, the intro names its hostname and the escrow record is looked up.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<BiosPasswordTarget> Agents { get; set; } = Array.Empty<BiosPasswordTarget>();

    /// <summary>
    /// Chooses between the labelled bulk button and the icon-only button; both open the same
    /// dialog.
    /// </summary>
    [Parameter]
    public bool Bulk { get; set; }

    [Inject] private ILogger<BiosPasswordButton> Logger { get; set; } = null!;

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;

    [Inject] private IAuthorizationService Authorization { get; set; } = null!;

    [Inject] private ILocalizationService Localizer { get; set; } = null!;

    [Inject] private IModuleToasts Toasts { get; set; } = null!;

    [Inject] private IModuleHost Host { get; set; } = null!;

    [Inject] private IBiosPasswordEscrowStore Escrow { get; set; } = null!;

    [Inject] private IBiosPasswordService Passwords { get; set; } = null!;

    /// <summary>
    /// Gates all dialog markup; when false, only the button renders.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while SendAsync runs: it shows the loading state, disables Cancel, and makes CanSend
    /// false so a second click is ignored.
    /// </summary>
    private bool _sending;

    // Decided when the dialog opens: both the new and the current password
    // are chosen as stored credentials, so credentials.use has to gate both
    // alike.
    private bool _mayUseCredentials;
    /// <summary>
    /// Reset to Set on every open, whatever mode was left from the last dialog.
    /// </summary>
    private BiosPasswordMode _mode;

    // Stored credentials to choose from: IDs plus names, never the values.
    private string _new = "";
    /// <summary>
    /// Holds the escrow-fallback option, NoneValue, or a credential ID as a string.
    /// </summary>
    private string _current = "";
    private IReadOnlyList<ModuleSecretCredential> _credentials =
        Array.Empty<ModuleSecretCredential>();

    // The local escrow's record for the single target, if any — naming the
    // credential saves retyping a password that is already there.
    private string? _escrowName;

    /// <summary>
    /// Example: in Set mode with _new still empty from the placeholder, TryParse fails and confirm
    /// is disabled. Remove needs no new credential, but it still needs _mayUseCredentials, so a
    /// user without credentials.use can never confirm.
    /// </summary>
    private bool CanSend =>
        _mayUseCredentials && !_sending
        && (_mode == BiosPasswordMode.Remove || Guid.TryParse(_new, out _));

    // Label for the current-password option that falls back on the escrow.
    // Name only, never the value.
    private string EscrowLabel() => Agents.Count != 1
        ? Localizer["Bios.Password.CurrentEscrowEach"]
        : _escrowName is { } name
            ? Localizer.Get("Bios.Password.CurrentEscrow", name)
            : Localizer["Bios.Password.CurrentEscrowNone"];

    /// <summary>
    /// Sequence numbers are fixed per call site, which Blazor's diffing depends on. The bulk and
    /// icon buttons use separate ranges (0–7 and 8–14). The options inside each foreach reuse one
    /// set of numbers per iteration, as loops in a render tree do.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Bulk)
        {
            builder.OpenComponent<ActionButton>(0);
            builder.AddComponentParameter(1, "Type", ActionButtonType.Password);
            builder.AddComponentParameter(2, "CustomLabel", Localizer["Bios.Password.Bulk"]);
            builder.AddComponentParameter(3, "data-testid", "bios-password-bulk");
            builder.AddComponentParameter(4, "Disabled", Agents.Count == 0);
            builder.AddComponentParameter(5, "Tooltip", Localizer["Bios.Password.Tooltip"]);
            builder.AddComponentParameter(6, "IsLoading", _sending);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, OpenAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<ActionButton>(8);
            builder.AddComponentParameter(9, "Type", ActionButtonType.Password);
            builder.AddComponentParameter(10, "Size", "icon");
            builder.AddComponentParameter(11, "data-testid", "bios-password");
            builder.AddComponentParameter(12, "IsLoading", _sending);
            builder.AddComponentParameter(13, "Tooltip", Localizer["Bios.Password.Tooltip"]);
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create(this, OpenAsync));
            builder.CloseComponent();
        }

        if (!_open)
        {
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-overlay tac-modal-overlay");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "modal tac-modal");
        builder.AddAttribute(19, "data-testid", "bios-password-dialog");
        builder.AddAttribute(20, "role", "dialog");
        builder.AddAttribute(21, "aria-modal", "true");
        builder.AddAttribute(22, "aria-label", Localizer["Bios.Password.Title"]);

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "modal-header tac-modal-head");
        builder.OpenElement(25, "h3");
        builder.AddContent(26, Localizer["Bios.Password.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "modal-body tac-modal-body");

        builder.OpenElement(29, "p");
        builder.AddAttribute(30, "data-testid", "bios-password-intro");
        // One target is named by hostname; several are described by their count.
        builder.AddContent(31, Agents.Count == 1
            ? Localizer.Get("Bios.Password.IntroOne", Agents[0].Hostname)
            : Localizer.Get("Bios.Password.Intro", Agents.Count));
        builder.CloseElement();

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "bios-pw-label");
        builder.AddAttribute(34, "for", "bios-password-mode");
        builder.AddContent(35, Localizer["Bios.Password.Mode"]);
        builder.CloseElement();

        builder.OpenElement(36, "select");
        builder.AddAttribute(37, "id", "bios-password-mode");
        builder.AddAttribute(38, "class", "form-input bios-select");
        builder.AddAttribute(39, "data-testid", "bios-password-mode");
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_mode));
        // The binder converts the selected option string back into the enum and stores it in
        // _mode. The re-render then shows or hides the new-password select.
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder<BiosPasswordMode>(
            this, value => _mode = value, _mode));
        // Marks onchange as updating "value", so the renderer keeps the DOM value in step with
        // _mode.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", BiosPasswordMode.Set);
        builder.AddContent(44, Localizer["Bios.Password.ModeSet"]);
        builder.CloseElement();
        builder.OpenElement(45, "option");
        builder.AddAttribute(46, "value", BiosPasswordMode.Remove);
        builder.AddContent(47, Localizer["Bios.Password.ModeRemove"]);
        builder.CloseElement();
        builder.CloseElement();

        // Without credentials.use, neither credential select renders and a note appears instead.
        // Confirm stays disabled in that case because CanSend requires _mayUseCredentials.
        if (!_mayUseCredentials)
        {
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "bios-muted bios-sub");
            builder.AddAttribute(50, "data-testid", "bios-password-no-credentials");
            builder.AddContent(51, Localizer["Bios.Password.NoCredentialUse"]);
            builder.CloseElement();
        }
        else
        {
            // The new-password select exists only in Set mode. A choice made before switching to
            // Remove stays in _new, but SendAsync parses _new only when the mode is Set.
            if (_mode == BiosPasswordMode.Set)
            {
                builder.OpenElement(52, "label");
                builder.AddAttribute(53, "class", "bios-pw-label");
                builder.AddAttribute(54, "for", "bios-password-new");
                builder.AddContent(55, Localizer["Bios.Password.New"]);
                builder.CloseElement();

                builder.OpenElement(56, "select");
                builder.AddAttribute(57, "id", "bios-password-new");
                builder.AddAttribute(58, "class", "form-input bios-select");
                builder.AddAttribute(59, "data-testid", "bios-password-new");
                builder.AddAttribute(60, "value", BindConverter.FormatValue(_new));
                builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(
                    this, value => _new = value, _new));
                builder.SetUpdatesAttributeName("value");
                // Placeholder option: while it is selected, _new does not parse as a GUID, so Set
                // cannot be confirmed.
                builder.OpenElement(62, "option");
                builder.AddAttribute(63, "value");
                builder.AddContent(64, Localizer["Bios.Password.Pick"]);
                builder.CloseElement();
                foreach (var credential in _credentials)
                {
                    builder.OpenElement(65, "option");
                    // Only the ID goes into markup. CanSend and SendAsync parse it back with
                    // Guid.TryParse.
                    builder.AddAttribute(66, "value", credential.Id);
                    builder.AddContent(67, credential.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "class", "bios-pw-label");
            builder.AddAttribute(70, "for", "bios-password-current");
            builder.AddContent(71, Localizer["Bios.Password.Current"]);
            builder.CloseElement();

            builder.OpenElement(72, "select");
            builder.AddAttribute(73, "id", "bios-password-current");
            builder.AddAttribute(74, "class", "form-input bios-select");
            builder.AddAttribute(75, "data-testid", "bios-password-current");
            builder.AddAttribute(76, "value", BindConverter.FormatValue(_current));
            builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(
                this, value => _current = value, _current));
            builder.SetUpdatesAttributeName("value");
            // The first option falls back on the escrow. It gives neither a credential ID nor the
            // NoneValue flag, and EscrowLabel picks its text.
            builder.OpenElement(78, "option");
            builder.AddAttribute(79, "value");
            builder.AddContent(80, EscrowLabel());
            builder.CloseElement();
            builder.OpenElement(81, "option");
            builder.AddAttribute(82, "value", NoneValue);
            builder.AddContent(83, Localizer["Bios.Password.CurrentNone"]);
            builder.CloseElement();
            foreach (var credential in _credentials)
            {
                builder.OpenElement(84, "option");
                builder.AddAttribute(85, "value", credential.Id);
                builder.AddContent(86, credential.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "bios-muted bios-sub");
            // The note is shown whenever credentials may be used, in both modes.
            builder.AddContent(89, Localizer["Bios.Password.CredentialNote"]);
            builder.CloseElement();
        }

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "bios-pw-risk");
        builder.AddAttribute(92, "role", "note");
        builder.AddAttribute(93, "data-testid", "bios-password-risk");
        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "bios-pw-risk-icon");
        builder.AddAttribute(96, "aria-hidden", "true");
        // Static warning icon; it is hidden from assistive technology by the surrounding span.
        builder.AddMarkupContent(97,
            "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"m12 3 9 17H3L12 3Z\"/><path d=\"M12 9v5M12 17h.01\"/></svg>");
        builder.CloseElement();
        builder.OpenElement(98, "span");
        builder.OpenElement(99, "strong");
        builder.AddContent(100, Localizer["Bios.Password.RiskTitle"]);
        builder.CloseElement();
        builder.AddContent(101, Localizer["Bios.Password.RiskWrong"]);
        builder.AddContent(102, Localizer["Bios.Password.RiskLost"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "modal-footer tac-modal-foot");

        builder.OpenComponent<ActionButton>(105);
        builder.AddComponentParameter(106, "Type", ActionButtonType.Cancel);
        builder.AddComponentParameter(107, "data-testid", "bios-password-cancel");
        builder.AddComponentParameter(108, "Disabled", _sending);
        // Cancel only closes the dialog. The choices are cleared by the next OpenAsync, not here.
        builder.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create(this, () => _open = false));
        builder.CloseComponent();

        builder.OpenComponent<ActionButton>(110);
        builder.AddComponentParameter(111, "Type", ActionButtonType.Password);
        // The label follows the mode, so it changes as soon as the mode select does.
        builder.AddComponentParameter(112, "CustomLabel", Localizer[_mode == BiosPasswordMode.Set
            ? "Bios.Password.ConfirmSet"
            : "Bios.Password.ConfirmRemove"]);
        builder.AddComponentParameter(113, "data-testid", "bios-password-ok");
        // Disabling here is only a convenience; SendAsync checks CanSend again before doing
        // anything.
        builder.AddComponentParameter(114, "Disabled", !CanSend);
        builder.AddComponentParameter(115, "Tooltip", Localizer["Bios.Password.ConfirmTooltip"]);
        builder.AddComponentParameter(116, "IsLoading", _sending);
        builder.AddComponentParameter(117, "OnClick", EventCallback.Factory.Create(this, SendAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task OpenAsync()
    {
        if (Agents.Count == 0)
        {
            return;
        }

        // The permission is queried on every open, so a change in rights takes effect the next
        // time the dialog opens.
        _mayUseCredentials =
            await BiosAccess.HasAsync(Authorization, AuthState, "credentials.use");
        // Credentials are fetched only when they may be used; otherwise both selects would list
        // nothing.
        _credentials = _mayUseCredentials
            ? await Host.GetSecretCredentialsAsync(CancellationToken.None)
            : Array.Empty<ModuleSecretCredential>();
        // Escrow is looked up only for a single agent. A missing record gives a null name, which
        // makes EscrowLabel use its "none" text.
        _escrowName = Agents.Count == 1
            ? (await Escrow.GetAsync(Agents[0].AgentId, CancellationToken.None))?.CredentialName
            : null;
        // Clearing the picks here keeps an earlier dialog's choices from being sent by mistake.
        _mode = BiosPasswordMode.Set;
        _new = "";
        _current = "";
        _open = true;
    }

    /// <summary>
    /// Order matters: CanSend rejects double clicks and incomplete choices, then _sending is raised
    /// before bios.password is checked, so a second click during the check is rejected too. A
    /// refused check closes the dialog without sending anything.
    /// </summary>
    private async Task SendAsync()
    {
        if (!CanSend)
        {
            return;
        }

        _sending = true;
        // Integrity and security, not secrecy: the button can be enabled
        // optimistically, but markup is not the gate.
        if (!await BiosAccess.HasAsync(Authorization, AuthState, "bios.password"))
        {
            Toasts.ShowError(Localizer["Bios.Baseline.Error.NotAuthorized"]);
            // A refused check closes the dialog and lowers _sending itself, because it returns
            // before the try/finally.
            _open = false;
            _sending = false;
            return;
        }

        try
        {
            // Example: Set with _new holding a credential GUID and _current = NoneValue gives
            // (Set, newId, null, true). Remove with _current holding a GUID gives (Remove, null,
            // currentId, false).
            var change = new BiosPasswordChange(
                _mode,
                _mode == BiosPasswordMode.Set && Guid.TryParse(_new, out var newId)
                    ? newId
                    : null,
                Guid.TryParse(_current, out var currentId) ? currentId : null,
                _current == NoneValue);

            // The acting user is passed to the service together with every agent ID in one call.
            var actor = await BiosAccess.UserAsync(AuthState);
            var results = await Passwords.SetManyAsync(
                Agents.Select(a => a.AgentId).ToList(),
                change,
                actor,
                CancellationToken.None);

            // The number of Sent outcomes decides which toast is shown and whether the dialog
            // closes.
            var sent = results.Count(r => r.Outcome == BiosPasswordSendOutcome.Sent);
            // With a single result, success names Agents[0]'s hostname. Failure builds the
            // localization key from the outcome's enum name.
            if (results.Count == 1)
            {
                if (sent == 1)
                {
                    Toasts.ShowSuccess(Localizer.Get(
                        "Bios.Password.Outcome.Sent", Agents[0].Hostname));
                }
                else
                {
                    Toasts.ShowError(Localizer[$"Bios.Password.Outcome.{results[0].Outcome}"]);
                }
            }
            else if (sent == results.Count)
            {
                Toasts.ShowSuccess(Localizer.Get("Bios.Password.BulkSent", sent));
            }
            else
            {
                // Example: 5 results, 3 Sent, 2 with the same other outcome give the breakdown "2
                // <that outcome's label>", shown with 3 of 5.
                var breakdown = string.Join(", ", results
                    .Where(r => r.Outcome != BiosPasswordSendOutcome.Sent)
                    .GroupBy(r => r.Outcome)
                    .Select(g => $"{g.Count()} {Localizer[$"Bios.Password.Outcome.{g.Key}"]}"));
                Toasts.ShowError(Localizer.Get(
                    "Bios.Password.BulkPartial", sent, results.Count, breakdown));
            }

            // With nothing sent the dialog stays open so the choices can be retried. Any success,
            // even partial, closes it.
            if (sent > 0)
            {
                _open = false;
            }
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            Logger.LogWarning(
                "BIOS password change could not be sent ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Password.Failed"]);
        }
        finally
        {
            // Runs after success, failure and exceptions alike, so the buttons always leave the
            // loading state.
            _sending = false;
        }
    }
}
