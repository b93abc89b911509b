using Obmelor.Server.Services;
using Obmelor.Shared.Restart;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Module.Restart;

/// <summary>
/// The fleet's overall posture as a grid of tiles, one per state, each
/// linking to the existing agent grid filtered on that state. The states
/// come from <see cref="RestartFleetService.Tiles" /> and the counts from
/// <see cref="RestartFleetView"/>; the tone and the markup are matters of
/// presentation and live here.
/// </summary>
public class RestartFleetTiles : ComponentBase
{
    /// <summary>The fleet to summarise; owned by the page.</summary>
    [Parameter, EditorRequired] public RestartFleetView Fleet { get; set; } = null!;

    [Inject] private ILocalizationService Localizer { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "restart-tiles");
        builder.AddAttribute(2, "data-testid", "restart-fleet-tiles");

        // The set and order of tiles come from RestartFleetService.Tiles; a state not listed there
        // gets no tile even if agents are in it.
        foreach (RestartState state in RestartFleetService.Tiles)
        {
            var count = Fleet.Count(state);
            var label = Localizer[$"Restart.State.{state}"];

            builder.OpenElement(3, "a");
            builder.AddAttribute(4, "class", "restart-tile " + Tone(state, count));
            builder.AddAttribute(5, "data-testid", "restart-tile");
            builder.AddAttribute(6, "data-state", state);
            // The filter value is the state's enum name, so renaming a member changes the link's
            // query.
            builder.AddAttribute(7, "href", $"agents?field=Module.restart.State&value={state}");
            builder.AddAttribute(8, "title", Localizer.Get("Restart.Fleet.ShowAgents", label));

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "restart-tile-count");
            builder.AddAttribute(11, "data-testid", "restart-tile-count");
            builder.AddContent(12, count);
            builder.CloseElement();

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "restart-tile-label");
            builder.AddContent(15, label);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A zero count overrides the state tone, so an empty Due, Stuck or Failed tile reads as quiet
    /// rather than alarming.
    /// </summary>
    private static string Tone(RestartState state, int count) => count == 0
        ? "restart-tile-zero"
        : state switch
        {
            RestartState.Due => "restart-tile-warn",
            RestartState.Stuck or RestartState.Failed => "restart-tile-crit",
            _ => string.Empty,
        };
}
