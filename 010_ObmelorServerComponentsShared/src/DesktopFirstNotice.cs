using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Obmelor.Server.Services;

namespace Obmelor.Server.Components.Shared;



/// <summary>
/// Dismissible, session-scoped notice that the interface is designed desktop-first.
/// Dismissal persists for the open browser session only.
/// </summary>
/// <remarks>
/// The dismissed flag is written to <c>sessionStorage</c> under <see cref="StorageKey"/>.
/// The notice is hidden once the flag is set.
/// </remarks>
public class DesktopFirstNotice : ComponentBase
{
    /// <summary><c>sessionStorage</c> key holding the dismissed flag.</summary>
    public const string StorageKey = "obmelor.desktopFirstNotice.dismissed";

    /// <summary>
    /// Used only after the first render, once browser storage can be reached through JS interop.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILocalizationService Localizer { get; set; } = null!;

    /// <summary>Whether the notice is currently displayed (not yet dismissed this session).</summary>
    private bool _visible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Starts hidden; it appears only after storage has been read, so a dismissed notice does
        // not flash on load.
        if (!_visible) return;

        // role="note" marks supplementary page content, so it is not announced like an alert.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-first-notice");
        builder.AddAttribute(2, "role", "note");
        builder.AddAttribute(3, "data-testid", "desktop-first-notice");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "desktop-first-notice-icon");
        builder.AddAttribute(6, "aria-hidden", "true");
        // The icon is decorative and hidden from assistive technology; the text span beside it
        // carries the message.
        builder.AddContent(7, (MarkupString)"<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 10v6M12 7h.01\"/></svg>");
        builder.CloseElement();

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "desktop-first-notice-text");
        builder.AddContent(10, Localizer["Responsive.DesktopFirst.Message"]);
        builder.CloseElement();

        // The icon-only dismiss button names itself through aria-label, so its purpose stands alone.
        builder.OpenComponent<ActionButton>(11);
        builder.AddAttribute(12, "Type", ActionButtonType.Cancel);
        builder.AddAttribute(13, "Size", "icon");
        builder.AddAttribute(14, "Tooltip", Localizer["Responsive.DesktopFirst.Dismiss"]);
        // Passed through ActionButton's captured attributes onto the button element.
        builder.AddAttribute(15, "aria-label", Localizer["Responsive.DesktopFirst.Dismiss"]);
        builder.AddAttribute(16, "OnClick", EventCallback.Factory.Create(this, DismissAsync));
        builder.AddAttribute(17, "data-testid", "desktop-first-notice-dismiss");
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Storage is read only once; later renders keep the visibility already chosen.
        if (!firstRender) return;

        try
        {
            // Any stored value other than "1", including a missing key, leaves the notice visible.
            var dismissed = await JS.InvokeAsync<string?>("sessionStorage.getItem", StorageKey);
            _visible = dismissed != "1";
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            _visible = true; // Storage unavailable; show the notice rather than silently hiding it.
        }

        // Visibility was decided after the first render had already happened, so another render is
        // needed to show the notice.
        StateHasChanged();
    }

    private async Task DismissAsync()
    {
        // Hidden before the storage write, so the notice closes even if that write fails.
        _visible = false;
        try
        {
            // A failed write is ignored; the notice stays closed for now but can come back on a
            // later load in the same session.
            await JS.InvokeVoidAsync("sessionStorage.setItem", StorageKey, "1");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
        }
    }
}
