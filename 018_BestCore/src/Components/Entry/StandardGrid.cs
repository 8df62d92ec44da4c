using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Core.Components.Entry;

/// <summary>
/// A list on a page: the grid over <see cref="Items"/> with the caller's columns, and a button that
/// asks the page to load the list again.
/// </summary>
public class StandardGrid<TItem> : ComponentBase
{
    [Parameter] public IReadOnlyList<TItem>? Items { get; set; }

    /// <summary>Loads the list again; the button shows only when the page gives this.</summary>
    [Parameter] public EventCallback OnRefresh { get; set; }

    [Parameter] public string? CssClass { get; set; }

    [Parameter] public RenderFragment? Columns { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "standard-grid");
        if (OnRefresh.HasDelegate)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "btn btn-sm btn-link standard-grid-refresh");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => OnRefresh.InvokeAsync()));
            builder.AddContent(6, "Refresh");
            builder.CloseElement();
        }
        builder.OpenComponent<DxGrid>(7);
        builder.AddComponentParameter(8, nameof(DxGrid.Data), Items);
        builder.AddComponentParameter(9, nameof(DxGrid.Columns), Columns);
        builder.AddComponentParameter(10, nameof(DxGrid.CssClass), CssClass);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
