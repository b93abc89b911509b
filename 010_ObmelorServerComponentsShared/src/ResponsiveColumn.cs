using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Server.Components.Shared;



/// <summary>
/// One logical column of a <see cref="ResponsiveTable{TItem}"/>. Declared as child content and
/// registered with the owning table when rendered.
/// </summary>
/// <typeparam name="TItem">Row item type, inferred from the owning table.</typeparam>
public sealed class ResponsiveColumn<TItem> : ComponentBase
{
    /// <summary>Sets which responsive views show this column. Defaults to <see cref="CardSlot.Field"/>.</summary>
    [Parameter] public CardSlot Card { get; set; } = CardSlot.Field;

    /// <summary>Cell content for each row.</summary>
    [Parameter] public RenderFragment<TItem>? ChildContent { get; set; }

    /// <summary>Optional custom header content; falls back to <see cref="Title"/>.</summary>
    [Parameter] public RenderFragment? HeaderContent { get; set; }

    /// <summary>Column title.</summary>
    [Parameter] public string Title { get; set; } = string.Empty;

    /// <summary>Optional CSS class for the cells of this column.</summary>
    [Parameter] public string? CellClass { get; set; }

    /// <summary>Optional CSS class for the header of this column.</summary>
    [Parameter] public string? HeaderClass { get; set; }

    /// <summary>Shrink-preservation priority. Columns with a priority above 1 are hidden in the card view
    /// unless <see cref="Card"/> places them explicitly.</summary>
    [Parameter] public int Priority { get; set; } = 1;

    /// <summary>Optional sort key for this column.</summary>
    [Parameter] public string? SortKey { get; set; }

    /// <summary>
    /// Overrides per-column interaction handling. Defaults to <see langword="true"/> for
    /// <see cref="CardSlot.Actions"/> and <see cref="CardSlot.Media"/>, otherwise <see langword="false"/>.
    /// </summary>
    [Parameter] public bool? StopRowClick { get; set; }

    /// <summary>
    /// Supplied by the owning table as a cascading value; it stays null when the column is declared
    /// outside a table, which rendering rejects.
    /// </summary>
    [CascadingParameter] internal ResponsiveTable<TItem>? Table { get; set; }

    /// <summary>
    /// An explicit slot wins over priority. With Card left at Field, Priority 2 gives Hidden and
    /// Priority 1 gives Field.
    /// </summary>
    internal CardSlot EffectiveCard => Card != CardSlot.Field
        ? Card
        : Priority > 1 ? CardSlot.Hidden : CardSlot.Field;

    /// <summary>
    /// An explicit StopRowClick, true or false, wins; otherwise only Actions and Media columns stop
    /// the row click.
    /// </summary>
    internal bool StopsRowClick => StopRowClick ?? Card is CardSlot.Actions or CardSlot.Media;

    /// <summary>Registers this column with the owning table.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Throwing here makes a column declared outside a table fail loudly instead of silently
        // not appearing.
        if (Table is null)
            throw new InvalidOperationException("ResponsiveColumn must sit inside a ResponsiveTable.");

        // The column renders no markup of its own; rendering only adds it to the table, which
        // draws the header and cells.
        Table.AddColumn(this);
    }
}
