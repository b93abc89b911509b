using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Server.Components.Shared;

/// <summary>
/// A table of <see cref="Items"/> whose columns are the <see cref="ResponsiveColumn{TItem}"/>
/// components declared in <see cref="ChildContent"/>.
/// </summary>
/// <typeparam name="TItem">Row item type.</typeparam>
public sealed class ResponsiveTable<TItem> : ComponentBase
{
    /// <summary>Rows, one per item.</summary>
    [Parameter] public IEnumerable<TItem>? Items { get; set; }

    /// <summary>The column declarations.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private readonly List<ResponsiveColumn<TItem>> _columns = [];

    /// <summary>
    /// Called by each column when it renders; a column already known is ignored. Columns register
    /// after the table markup was built, so a new one queues another render of the table, which
    /// runs in the same batch (also when prerendering).
    /// </summary>
    internal void AddColumn(ResponsiveColumn<TItem> column)
    {
        if (_columns.Contains(column)) return;
        _columns.Add(column);
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The columns render inside the cascade and register themselves; they draw no markup.
        builder.OpenComponent<CascadingValue<ResponsiveTable<TItem>>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();

        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "responsive-table");
        builder.OpenElement(6, "thead");
        builder.OpenElement(7, "tr");
        foreach (var column in _columns)
        {
            builder.OpenElement(8, "th");
            builder.AddAttribute(9, "class", column.HeaderClass);
            if (column.HeaderContent is not null)
                builder.AddContent(10, column.HeaderContent);
            else
                builder.AddContent(11, column.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "tbody");
        foreach (var item in Items ?? [])
        {
            builder.OpenElement(13, "tr");
            foreach (var column in _columns)
            {
                builder.OpenElement(14, "td");
                builder.AddAttribute(15, "class", column.CellClass);
                if (column.ChildContent is not null)
                    builder.AddContent(16, column.ChildContent(item));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
