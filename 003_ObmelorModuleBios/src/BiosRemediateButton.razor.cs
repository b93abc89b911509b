/*
 * Renders an icon button that, when clicked, loads the user's credential permissions, the vault
 * credential list and the agent's escrow record, then opens a modal listing each drifted setting
 * with its current and desired value. In the modal the user picks a vault credential to send, or
 * uploads a .bin file into the vault when they may both use and manage credentials; a stored
 * upload refreshes the list and selects the new entry. Confirming re-checks bios.remediate, passes
 * the agent id and the parsed credential to the remediator, and reports the outcome as a toast.
 * The _open and _sending flags decide what renders and block a second send.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
///     Closes the drift: sends the agent a BIOS command set for everything it has drifted from the
///     assigned baseline, and it rewrites those settings at the next reboot.
///     <para>
///         This alters firmware, so the user needs <c>bios.remediate</c>. It also asks outright, naming the
///         machine, the baseline and the count, so nothing is written to a firmware a click deep.
///     </para>
/// </summary>
public class BiosRemediateButton : ComponentBase
{
    // --- What the confirmation offers -------------------------------------------------

    private bool _open;
    /// <summary>
    /// Set for the whole of RemediateAsync: it puts both remediate buttons into loading, disables
    /// Cancel, and makes a repeat click return early.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Both flags are read only in OpenAsync, so they hold the permissions from when the dialog
    /// opened; RemediateAsync uses _mayUseCredentials to decide whether the selection is sent at
    /// all.
    /// </summary>
    private bool _mayUseCredentials;
    private bool _mayManageCredentials;

    /// <summary>
    /// Holds the selected option value as text, either NoPasswordValue or a credential Guid in
    /// string form; RemediateAsync parses it with Guid.TryParse and passes null when parsing fails.
    /// </summary>
    private string _credential = "";
    /// <summary>
    /// The vault name typed for an uploaded file; an upload is refused while it is blank, and it is
    /// cleared after a successful store.
    /// </summary>
    private string _fileName = "";
    /// <summary>
    /// Options for the credential select; empty when the user may not use credentials, and re-read
    /// after each stored upload.
    /// </summary>
    private IReadOnlyList<ModuleSecretCredential> _credentials = [];

    /// <summary>
    /// Name of the last picked file, shown beside the browse button; cleared on each open.
    /// </summary>
    private string? _chosenFile;

    /// <summary>The <c>&lt;option&gt;</c> value that means no password is sent.</summary>
    private static readonly string NoPasswordValue = BiosRemediator.NoPassword.ToString();

    /// <summary>The agent whose drifted settings the button offers to write back.</summary>
    [Parameter]
    [EditorRequired]
    public BiosAgentCompliance Agent { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILogger<BiosRemediateButton> Logger { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;
    [Inject] private IModuleToasts Toasts { get; set; } = null!;
    /// <summary>
    /// Read only in OpenAsync, to preselect the credential last recorded for this agent.
    /// </summary>
    [Inject] private IBiosPasswordEscrowStore Escrow { get; set; } = null!;
    [Inject] private IModuleHost Host { get; set; } = null!;
    [Inject] private IBiosRemediator Remediator { get; set; } = null!;

    /// <summary>
    /// The icon button is always emitted; the dialog markup follows only while _open is true.
    /// Sequence numbers are fixed literals per source position so the renderer can match frames
    /// across renders, and the drifted-settings loop reuses 29–42 for every row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ActionButton>(0);
        builder.AddComponentParameter(1, "Type", ActionButtonType.Remediate);
        builder.AddComponentParameter(2, "Size", "icon");
        builder.AddComponentParameter(3, "data-testid", "bios-remediate");
        builder.AddComponentParameter(4, "IsLoading", _sending);
        builder.AddComponentParameter(5, "Tooltip", Localizer["Bios.Remediate.Tooltip"]);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, OpenAsync));
        builder.CloseComponent();

        if (!_open) return;

        // Recomputed on each render from Agent.Settings, so the intro count and the listed rows
        // come from the same list; settings in states Compliant, Drifted, Drifted give a count of
        // 2 and two rows.
        var drifted = Agent.Settings.Where(s => s.State == BiosSettingState.Drifted).ToList();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "modal-overlay tac-modal-overlay");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal tac-modal");
        builder.AddAttribute(14, "data-testid", "bios-remediate-dialog");
        builder.AddAttribute(15, "role", "dialog");
        builder.AddAttribute(16, "aria-modal", "true");
        builder.AddAttribute(17, "aria-label", Localizer["Bios.Remediate.Title"]);

        // Header
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-header tac-modal-head");
        builder.OpenElement(20, "h3");
        builder.AddContent(21, Localizer["Bios.Remediate.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        // Body: what will change, and with which password
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "modal-body tac-modal-body");

        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "data-testid", "bios-remediate-intro");
        // The message key comes from BiosDisplay.CountKey with the drift count; the arguments are
        // the count, the baseline name (empty when the agent has no baseline) and the hostname.
        builder.AddContent(26, Localizer.Get(
            BiosDisplay.CountKey("Bios.Remediate.Intro", drifted.Count),
            drifted.Count, Agent.Baseline?.Name ?? "", Agent.Hostname));
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "bios-driftlist bios-remediate-list");
        foreach (var setting in drifted)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "data-testid", "bios-remediate-setting");
            builder.AddAttribute(31, "data-setting", setting.Name);

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "bios-name");
            builder.AddContent(34, setting.Name);
            builder.CloseElement();

            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "bios-val");
            // A setting with no current value shows a dash instead of an empty span.
            builder.AddContent(37, setting.Current ?? "—");
            builder.CloseElement();
            builder.AddContent(38, " ");
            // Raw markup is used only for the fixed arrow entity; setting names and values go
            // through AddContent, which encodes them.
            builder.AddMarkupContent(39, "<span class=\"bios-arrow\">&rarr;</span> ");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "bios-val bios-strong");
            builder.AddContent(42, setting.Desired);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(43, "p");
        builder.AddAttribute(44, "class", "bios-muted");
        builder.AddContent(45, Localizer["Bios.Remediate.RestartNote"]);
        builder.CloseElement();

        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "bios-remediate-label");
        builder.AddAttribute(48, "for", "bios-remediate-credential");
        builder.AddContent(49, Localizer["Bios.Remediate.Password"]);
        builder.CloseElement();

        // Without credentials.use the select is replaced by a note, so nothing can be chosen, and
        // RemediateAsync sends no credential.
        if (_mayUseCredentials)
        {
            builder.OpenElement(50, "select");
            builder.AddAttribute(51, "id", "bios-remediate-credential");
            builder.AddAttribute(52, "class", "form-input bios-select");
            builder.AddAttribute(53, "data-testid", "bios-remediate-credential");
            builder.AddAttribute(54, "value", BindConverter.FormatValue(_credential));
            // Hand-written equivalent of @bind: the binder writes the chosen option into
            // _credential on change, and SetUpdatesAttributeName tells the renderer that this
            // event updates the value attribute.
            builder.AddAttribute(55, "onchange",
                EventCallback.Factory.CreateBinder(this, value => _credential = value!, _credential));
            builder.SetUpdatesAttributeName("value");

            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", NoPasswordValue);
            builder.AddContent(58, Localizer["Bios.Remediate.NoPassword"]);
            builder.CloseElement();

            foreach (var credential in _credentials)
            {
                builder.OpenElement(59, "option");
                // Option values are credential Guids, the same string form OpenAsync and
                // UploadAsync assign to _credential, which lets a preselected credential line up
                // with an option.
                builder.AddAttribute(60, "value", (object)credential.Id);
                builder.AddContent(61, credential.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "bios-muted bios-sub");
            builder.AddContent(64, Localizer["Bios.Remediate.PasswordNote"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "bios-muted bios-sub");
            builder.AddAttribute(67, "data-testid", "bios-remediate-no-credentials");
            builder.AddContent(68, Localizer["Bios.Remediate.NoCredentialUse"]);
            builder.CloseElement();
        }

        // Needs both permissions: UploadAsync refuses to store without credentials.manage, and a
        // stored file can only be chosen through the select, which needs credentials.use.
        if (_mayUseCredentials && _mayManageCredentials)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "bios-remediate-upload");
            builder.AddAttribute(72, "data-testid", "bios-remediate-upload");

            builder.OpenElement(73, "label");
            builder.AddAttribute(74, "class", "bios-remediate-label");
            builder.AddAttribute(75, "for", "bios-remediate-file-name");
            builder.AddContent(76, Localizer["Bios.Remediate.UploadTitle"]);
            builder.CloseElement();

            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "id", "bios-remediate-file-name");
            builder.AddAttribute(79, "class", "form-input");
            builder.AddAttribute(80, "data-testid", "bios-remediate-file-name");
            builder.AddAttribute(81, "placeholder", Localizer["Bios.Remediate.UploadName"]);
            builder.AddAttribute(82, "aria-label", Localizer["Bios.Remediate.UploadName"]);
            builder.AddAttribute(83, "value", BindConverter.FormatValue(_fileName));
            builder.AddAttribute(84, "onchange",
                EventCallback.Factory.CreateBinder(this, value => _fileName = value!, _fileName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "bios-remediate-picker");

            // The input is hidden; PickFileAsync passes this same id to the obmelorPickFile script
            // function, so the two ids must stay equal.
            builder.OpenComponent<InputFile>(87);
            builder.AddComponentParameter(88, "id", "bios-remediate-file");
            builder.AddComponentParameter(89, "style", "display: none;");
            builder.AddComponentParameter(90, "accept", ".bin");
            builder.AddComponentParameter(91, "data-testid", "bios-remediate-file");
            builder.AddComponentParameter(92, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
            builder.AddComponentParameter(93, "aria-label", Localizer["Bios.Remediate.UploadTitle"]);
            builder.CloseComponent();

            builder.OpenComponent<ActionButton>(94);
            builder.AddComponentParameter(95, "Type", ActionButtonType.Upload);
            builder.AddComponentParameter(96, "data-testid", "bios-remediate-browse");
            builder.AddComponentParameter(97, "Tooltip", Localizer["Bios.Remediate.UploadTitle"]);
            builder.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create(this, PickFileAsync));
            builder.CloseComponent();

            if (_chosenFile != null)
            {
                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "bios-muted");
                builder.AddAttribute(101, "data-testid", "bios-remediate-file-chosen");
                builder.AddContent(102, _chosenFile);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(103, "p");
            builder.AddAttribute(104, "class", "bios-muted bios-sub");
            builder.AddContent(105, Localizer["Bios.Remediate.UploadNote"]);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        // Footer
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "modal-footer tac-modal-foot");

        builder.OpenComponent<ActionButton>(112);
        builder.AddComponentParameter(113, "Type", ActionButtonType.Cancel);
        builder.AddComponentParameter(114, "data-testid", "bios-remediate-cancel");
        builder.AddComponentParameter(115, "Disabled", _sending);
        // Cancel only closes the dialog; an upload already stored stays in the vault, and the
        // button is disabled while a send is running.
        builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create(this, () => _open = false));
        builder.CloseComponent();

        builder.OpenComponent<ActionButton>(117);
        builder.AddComponentParameter(118, "Type", ActionButtonType.Remediate);
        builder.AddComponentParameter(119, "CustomLabel", Localizer["Bios.Remediate.Confirm"]);
        builder.AddComponentParameter(120, "data-testid", "bios-remediate-ok");
        builder.AddComponentParameter(121, "Tooltip", Localizer["Bios.Remediate.ConfirmTooltip"]);
        builder.AddComponentParameter(122, "IsLoading", _sending);
        builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create(this, RemediateAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Permissions, credentials and the escrow record are reloaded on every open. If the escrow
    /// record names a credential still in the list, it is preselected; otherwise, and always
    /// without credentials.use, no password is selected. Example: escrow names X, list {X, Y}
    /// selects X; list {Y} selects no password.
    /// </summary>
    private async Task OpenAsync()
    {
        _mayUseCredentials = await BiosAccess.HasAsync(Authorization, AuthState, "credentials.use");
        _mayManageCredentials = await BiosAccess.HasAsync(Authorization, AuthState, "credentials.manage");
        _credentials = _mayUseCredentials
            ? await Host.GetSecretCredentialsAsync(CancellationToken.None)
            : [];

        var kept = _mayUseCredentials
            ? await Escrow.GetAsync(Agent.AgentId, CancellationToken.None)
            : null;
        _credential = kept?.CredentialId is { } id && _credentials.Any(c => c.Id == id)
            ? id.ToString()
            : NoPasswordValue;

        // Only the picked-file label is reset; _fileName is not, so a name typed before cancelling
        // is still there on the next open.
        _chosenFile = null;
        _open = true;
    }

    /// <summary>
    ///     Opens the admin's own file picker. The element is a browser file input hidden behind a styled
    ///     button, so choosing nothing sends nothing — cancelling is free.
    /// </summary>
    private async Task PickFileAsync() =>
        await JS.InvokeVoidAsync("obmelorPickFile", "bios-remediate-file");

    /// <summary>
    ///     Takes the .bin the admin chose and files it under the name they typed — the same Secrets vault a
    ///     password lives in. The file is read into memory and nothing touches the disk.
    /// </summary>
    private async Task UploadAsync(InputFileChangeEventArgs e)
    {
        // Set before any check, so a refused upload still shows the file that was picked.
        _chosenFile = e.File.Name;

        // Storing is the remediation settings' write, so it asks what that page asks for.
        if (!await BiosAccess.HasAsync(Authorization, AuthState, "credentials.manage"))
        {
            Toasts.ShowError(Localizer["Bios.Baseline.Error.NotAuthorized"]);
            return;
        }

        // The name is checked before the file is read, so a missing name costs no read.
        if (string.IsNullOrWhiteSpace(_fileName))
        {
            Toasts.ShowError(Localizer["Bios.Remediate.UploadNameRequired"]);
            return;
        }

        try
        {
            using var buffer = new MemoryStream();
            // The read is capped at BiosPasswordSecret.MaxHpFileBytes; a larger file makes
            // Blazor's stream throw IOException, which the catch below reports as too large.
            await e.File.OpenReadStream(BiosPasswordSecret.MaxHpFileBytes).CopyToAsync(buffer);

            // A zero-byte file is refused rather than stored.
            if (buffer.Length == 0)
            {
                Toasts.ShowError(Localizer["Bios.Remediate.UploadEmpty"]);
                return;
            }

            // The typed name is trimmed, so "  hp-admin " is stored as "hp-admin", and the current
            // user is passed along with the bytes.
            var created = await BiosPasswordFiles.StoreAsync(
                Host, _fileName.Trim(), null, buffer.ToArray(),
                await BiosAccess.UserAsync(AuthState), CancellationToken.None);

            // The name is taken — more likely than not the same file just picked twice, but the two cannot
            // be told apart from here, so neither gets overwritten.
            if (created is null)
            {
                Toasts.ShowError(Localizer["Bios.Remediate.UploadTaken"]);
                return;
            }

            // Re-read rather than guessed at: this is the very list the remediation picker renders from.
            _credentials = await Host.GetSecretCredentialsAsync(CancellationToken.None);
            // Selecting the new entry means the next confirm sends it without another choice.
            _credential = created.Id.ToString();
            // Cleared so the next upload needs a fresh name; _chosenFile keeps showing what was
            // just stored.
            _fileName = "";
            Toasts.ShowSuccess(Localizer["Bios.Remediate.UploadStored"]);
        }
        catch (IOException)
        {
            Toasts.ShowError(Localizer["Bios.Remediate.UploadTooLarge"]);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            Logger.LogWarning("BIOS: the HP password file could not be stored ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Remediate.UploadFailed"]);
        }
    }

    /// <summary>
    /// Order matters: the guard and flag come first, then the permission check, then the send. The
    /// refused path resets _sending itself because it returns before the try whose finally covers
    /// the send.
    /// </summary>
    private async Task RemediateAsync()
    {
        // Guards against a second click while the first check or send is awaiting.
        if (_sending) return;
        _sending = true;
        // Permission is checked again at confirm time instead of relying on the checks made at
        // open; a refusal also closes the dialog.
        if (!await BiosAccess.HasAsync(Authorization, AuthState, "bios.remediate"))
        {
            Toasts.ShowError(Localizer["Bios.Baseline.Error.NotAuthorized"]);
            _open = false;
            _sending = false;
            return;
        }

        try
        {
            // A credential goes out only if the user could use credentials when the dialog opened
            // and the selection parses as a Guid; otherwise null is passed.
            Guid? credentialId = _mayUseCredentials && Guid.TryParse(_credential, out var id) ? id : null;

            var result = await Remediator.RemediateAsync(
                Agent.AgentId,
                credentialId,
                await BiosAccess.UserAsync(AuthState),
                CancellationToken.None);

            // Only Sent closes the dialog. Any other outcome picks its message by enum name, e.g.
            // NothingDrifted reads Bios.Remediate.Outcome.NothingDrifted, and the dialog stays
            // open.
            if (result.Outcome == BiosRemediateOutcome.Sent)
            {
                // The count here is result.Settings as returned by the remediator, not the drift
                // count rendered in the dialog.
                Toasts.ShowSuccess(Localizer.Get(
                    BiosDisplay.CountKey("Bios.Remediate.Outcome.Sent", result.Settings),
                    result.Settings, Agent.Hostname));
                _open = false;
            }
            else
            {
                Toasts.ShowError(Localizer[$"Bios.Remediate.Outcome.{result.Outcome}"]);
            }
        }
        catch (Exception ex)
        {
            // Failures from the user lookup or the remediator are logged by type only and shown as
            // a generic error; the dialog stays open.
            Logger.LogWarning("BIOS remediation failed ({Error})", ex.GetType().Name);
            Toasts.ShowError(Localizer["Bios.Remediate.Failed"]);
        }
        finally
        {
            _sending = false;
        }
    }
}
