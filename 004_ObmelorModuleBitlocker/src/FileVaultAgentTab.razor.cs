using Obmelor.Module.Abstractions;
using Obmelor.Server.Components.Shared;
using Obmelor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// The Mac agent-page tab: the escrow state of the FileVault personal recovery key, the rotate
/// button (bitlocker.manage) and the audited reveal with a reason (bitlocker.reveal). The key is
/// held only in this circuit, never stored again.
/// </summary>
public class FileVaultAgentTab : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used to look up the watcher as optional, since it may not be registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService Authorization { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IModuleToasts Toasts { get; set; } = default!;
    [Inject] private IFileVaultService Service { get; set; } = default!;

    [Parameter] public Guid AgentId { get; set; }

    /// <summary>
    /// The signed-in user is kept for the service calls that need it for audit and checks.
    /// </summary>
    private System.Security.Claims.ClaimsPrincipal? _user;
    private FileVaultEscrowInfo? _info;
    private bool _loaded;
    private bool _canManage;
    private bool _canReveal;
    private bool _busy;
    private string _reason = "";
    private string? _revealed;
    private IAsyncDisposable? _watch;
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content-card filevault-agent-tab");
        builder.AddAttribute(2, "data-testid", "filevault-agent-tab");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-title");
        builder.AddContent(5, Localizer["FileVault.Tab.Title"]);
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "data-testid", "filevault-escrow-state");
        // "Escrowed" shows only when both HasKey and EscrowedAt are set. A key without a date
        // reads as not escrowed.
        builder.AddContent(8, !_loaded ? Localizer["Common.Loading"]
            : _info is { HasKey: true, EscrowedAt: { } at } ? Localizer.Get("FileVault.Tab.Escrowed", at)
            : Localizer["FileVault.Tab.NotEscrowed"]);
        builder.CloseElement();

        if (_info?.LastError is { } error)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "data-testid", "filevault-last-error");
            builder.AddContent(11, Localizer.Get("FileVault.Tab.LastError", _info.LastErrorAt, error));
            builder.CloseElement();
        }

        if (_canManage)
        {
            builder.OpenComponent<ActionButton>(12);
            builder.AddComponentParameter(13, "Type", ActionButtonType.RotateKey);
            builder.AddComponentParameter(14, "data-testid", "filevault-rotate");
            builder.AddComponentParameter(15, "IsLoading", _busy);
            builder.AddComponentParameter(16, "Tooltip", Localizer["FileVault.Tab.RotateTooltip"]);
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, RotateAsync));
            builder.CloseComponent();
        }

        // The reveal needs a key to show and a reason to audit.
        if (_canReveal && _info?.HasKey == true)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "filevault-reveal");
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "data-testid", "filevault-reveal-reason");
            builder.AddAttribute(22, "placeholder", Localizer["FileVault.Tab.ReasonPlaceholder"]);
            builder.AddAttribute(23, "value", _reason);
            // _reason updates on every keystroke, and a null becomes "".
            builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _reason = v ?? "", _reason));
            builder.CloseElement();
            builder.OpenComponent<ActionButton>(25);
            builder.AddComponentParameter(26, "Type", ActionButtonType.View);
            builder.AddComponentParameter(27, "CustomLabel", Localizer["FileVault.Tab.Reveal"]);
            builder.AddComponentParameter(28, "data-testid", "filevault-reveal");
            builder.AddComponentParameter(29, "IsLoading", _busy);
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create(this, RevealAsync));
            builder.CloseComponent();
            builder.CloseElement();

            // The key is rendered only while _revealed holds it. A change of agent clears it.
            if (_revealed is not null)
            {
                builder.OpenElement(31, "code");
                builder.AddAttribute(32, "data-testid", "filevault-revealed-key");
                builder.AddContent(33, _revealed);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Permissions are read once, so a change in the user's rights shows only when the tab is
        // built again.
        _user = (await AuthState.GetAuthenticationStateAsync()).User;
        _canManage = (await Authorization.AuthorizeAsync(_user, null, "perm:bitlocker.manage")).Succeeded;
        _canReveal = (await Authorization.AuthorizeAsync(_user, null, "perm:bitlocker.reveal")).Succeeded;
        // Optional: without live updates the tab shows what it read on open. Fleet-wide, so the
        // subscription holds when the page moves on to another agent.
        if (Services.GetService<IModuleAgentWatcher>() is { } watcher)
            _watch = await watcher.WatchFleetAsync(OnUpdateAsync);
        // The tab may have been disposed while the checks or the subscribe were awaiting.
        if (_disposed)
            await DisposeAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Cleared before the new agent loads, so one agent's revealed key never shows under
        // another agent.
        _revealed = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _info = await Service.GetEscrowAsync(AgentId, CancellationToken.None);
        _loaded = true;
    }

    /// <summary>A stored escrow or a failed rotation of the agent shown re-reads the state.</summary>
    private async Task OnUpdateAsync(ModuleAgentUpdate update)
    {
        // The watch is fleet-wide and delivers every agent and module. Only "filevault" updates
        // for the shown agent, with the id compared ignoring case, cause a reload.
        if (update.AgentId != AgentId || !string.Equals(update.ModuleId, "filevault", StringComparison.OrdinalIgnoreCase))
            return;
        // The watcher calls in from outside the renderer. InvokeAsync moves the reload onto its
        // context, and StateHasChanged is needed because this is no UI event.
        await InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });
    }

    private async Task RotateAsync()
    {
        // The flag is shared with RevealAsync, so a double click, or a rotate during a reveal, is
        // dropped rather than run twice.
        if (_busy) return;
        _busy = true;
        try
        {
            var outcome = await Service.RotateAsync(AgentId, null, null, _user, CancellationToken.None);
            // The key is built from the outcome's name, for example FileVault.Rotate.Sent, so
            // every outcome needs a localized entry.
            string text = Localizer[$"FileVault.Rotate.{outcome}"];
            // Only Sent counts as success; every other outcome shows as an error.
            if (outcome == FileVaultRotateOutcome.Sent) Toasts.ShowSuccess(text);
            else Toasts.ShowError(text);
        }
        finally { _busy = false; }
    }

    private async Task RevealAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var result = await Service.RevealAsync(AgentId, _reason, _user, CancellationToken.None);
            // Assigned for every outcome, so any key shown before is replaced by whatever this
            // result carries.
            _revealed = result.RecoveryKey;
            // Built from the outcome name, like FileVault.Reveal.{Outcome}, so each failing
            // outcome needs an entry.
            if (result.Outcome != FileVaultRevealOutcome.Revealed)
                Toasts.ShowError(Localizer[$"FileVault.Reveal.{result.Outcome}"]);
        }
        finally { _busy = false; }
    }

    public ValueTask DisposeAsync()
    {
        // The flag is set first, so an OnInitializedAsync still awaiting sees it and disposes the
        // watch it receives afterwards.
        _disposed = true;
        return _watch?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
