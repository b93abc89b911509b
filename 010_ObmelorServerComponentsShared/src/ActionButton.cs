using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Obmelor.Server.Services;

namespace Obmelor.Server.Components.Shared;



/// <summary>
/// Reusable action button component that enforces consistent styling and behavior
/// across grid actions, modals, card headers, and toolbars.
/// </summary>
public class ActionButton : ComponentBase
{
    /// <summary>Injected localization service for resolving localized button labels and tooltips.</summary>
    [Inject] private ILocalizationService Localizer { get; set; } = null!;

    /// <summary>Button type determines styling, icon, and default label.</summary>
    [Parameter] public ActionButtonType Type { get; set; } = ActionButtonType.Custom;

    /// <summary>Click event callback.</summary>
    [Parameter] public EventCallback OnClick { get; set; }

    /// <summary>Whether the button is disabled.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Whether the button is in a loading state (shows spinner).</summary>
    [Parameter] public bool IsLoading { get; set; }

    /// <summary>Optional: custom icon text. Overrides default icon for type.</summary>
    [Parameter] public string? CustomIcon { get; set; }

    /// <summary>Optional: custom label. Overrides default label for type.</summary>
    [Parameter] public string? CustomLabel { get; set; }

    /// <summary>Optional: custom CSS class. Applied in addition to default styling.</summary>
    [Parameter] public string? CustomCssClass { get; set; }

    /// <summary>Size of button: "small", "icon" or "default". Default: "default".</summary>
    [Parameter] public string Size { get; set; } = "default";

    /// <summary>Whether to show the label (true) or icon-only (false). Default: true.</summary>
    [Parameter] public bool ShowLabel { get; set; } = true;

    /// <summary>Optional: tooltip text. Falls back to label.</summary>
    [Parameter] public string? Tooltip { get; set; }

    /// <summary>Whether clicks on this button should stop propagation to parent row (for grid buttons).</summary>
    [Parameter] public bool StopPropagation { get; set; }

    /// <summary>Captures any HTML attributes not otherwise consumed by this component (e.g., data-testid) and applies them to the rendered root element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>Custom CSS class names that already carry their own button colour. A colour class
    /// supplied through <see cref="CustomCssClass"/> wins over the one the button type implies.</summary>
    private static readonly HashSet<string> ColourClasses = new(StringComparer.Ordinal)
    {
        "btn-primary", "btn-secondary", "btn-danger", "btn-warning", "btn-success", "btn-info"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", GetButtonClass());
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // Applied when StopPropagation is set so a grid button's click does not also fire the
        // enclosing row's click handler.
        builder.AddEventStopPropagationAttribute(3, "onclick", StopPropagation);
        // A loading button is disabled as well, so it cannot be clicked again while an action is
        // still running.
        builder.AddAttribute(4, "disabled", Disabled || IsLoading);
        builder.AddAttribute(5, "title", GetTooltip());
        // Added after the fixed attributes, so an unmatched attribute with the same name, such as
        // class or title, replaces the component's value.
        builder.AddMultipleAttributes(6, AdditionalAttributes);

        // Icon
        if (IsLoading)
        {
            // The spinner takes the icon's place rather than sitting beside it, so the button
            // keeps its width while loading.
            builder.AddMarkupContent(7, "<span class=\"spinner-small\"></span>");
        }
        else
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "action-btn-icon");
            // A custom icon goes in as plain text, while the type's default icon goes in as raw
            // markup.
            if (!string.IsNullOrEmpty(CustomIcon))
                builder.AddContent(10, CustomIcon);
            else
                builder.AddContent(11, (MarkupString)ObmelorIcons.ForAction(Type));
            builder.CloseElement();
        }

        // Label
        if (ShowLabel && Size != "icon")
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "action-btn-label");
            builder.AddContent(14, GetLabel());
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private string GetButtonClass()
    {
        var baseClass = Size switch
        {
            "small" => "btn btn-sm",
            "icon" => "btn btn-icon",
            _      => "btn"
        };

        // A null CustomCssClass becomes empty so the split and the interpolation below need no
        // null checks.
        var custom = CustomCssClass ?? string.Empty;

        // The button keeps exactly one colour class. A type that implies a colour yields it to a
        // colour already supplied through CustomCssClass; a custom type supplies its own in full.
        var overridden = custom.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                               .Any(ColourClasses.Contains);

        // With Type Edit and CustomCssClass "btn-danger wide", colour is empty and the result is
        // "btn btn-danger wide".
        var colour = overridden ? string.Empty : GetColorClass();
        // Trim drops the outer spaces left by an empty colour or custom part; an inner double
        // space can remain and does no harm in a class list.
        return $"{baseClass} {colour} {custom}".Trim();
    }

    /// <summary>
    /// Each type maps to one colour class; types that share a colour are listed separately so any
    /// one of them can change on its own.
    /// </summary>
    private string GetColorClass() => Type switch
    {
        ActionButtonType.View         => "btn-secondary",
        ActionButtonType.Edit         => "btn-primary",
        ActionButtonType.Delete       => "btn-danger",
        ActionButtonType.Refresh      => "btn-secondary",
        ActionButtonType.Run          => "btn-success",
        ActionButtonType.Pause        => "btn-warning",
        ActionButtonType.Resume       => "btn-success",
        ActionButtonType.Stop         => "btn-warning",
        ActionButtonType.Restart      => "btn-info",
        ActionButtonType.Deploy       => "btn-primary",
        ActionButtonType.Execute      => "btn-primary",
        ActionButtonType.Revoke       => "btn-warning",
        ActionButtonType.UninstallCode=> "btn-warning",
        ActionButtonType.Remove       => "btn-danger",
        ActionButtonType.RenewKey     => "btn-info",
        ActionButtonType.RotateKey    => "btn-info",
        ActionButtonType.Add          => "btn-primary",
        ActionButtonType.Save         => "btn-primary",
        ActionButtonType.Cancel       => "btn-secondary",
        ActionButtonType.Maintenance  => "btn-warning",
        ActionButtonType.Back         => "btn-secondary",
        ActionButtonType.Copy         => "btn-secondary",
        ActionButtonType.Download     => "btn-secondary",
        ActionButtonType.Retry        => "btn-warning",
        ActionButtonType.MoveUp       => "btn-secondary",
        ActionButtonType.MoveDown     => "btn-secondary",
        ActionButtonType.Browse       => "btn-secondary",
        ActionButtonType.Acknowledge  => "btn-secondary",
        ActionButtonType.Resolve      => "btn-success",
        ActionButtonType.Open             => "btn-primary",
        ActionButtonType.CollectInventory => "btn-secondary",
        ActionButtonType.Search           => "btn-primary",
        ActionButtonType.RemoteDesktop    => "btn-primary",
        ActionButtonType.RemoteControl    => "btn-success",
        ActionButtonType.Activate         => "btn-success",
        ActionButtonType.Fullscreen       => "btn-secondary",
        ActionButtonType.ExitFullscreen   => "btn-secondary",
        ActionButtonType.More             => "btn-secondary",
        ActionButtonType.Disclosure       => "btn-secondary",
        ActionButtonType.OpenWindow       => "btn-primary",
        ActionButtonType.Disconnect       => "btn-danger",
        ActionButtonType.Custom           => CustomCssClass ?? "btn-secondary",
        _                                 => "btn-secondary"
    };

    private string GetLabel()
    {
        if (!string.IsNullOrEmpty(CustomLabel))
            return CustomLabel;

        // The label key follows the enum member name, so renaming a member also changes which
        // localized string is looked up.
        var labelKey = $"ActionButton.{Type}";
        return Localizer[labelKey];
    }

    private string GetTooltip()
    {
        // An empty tooltip falls back to the label, so even an icon-only button still has a title.
        if (!string.IsNullOrEmpty(Tooltip))
            return Tooltip;

        return GetLabel();
    }
}
