/*
 * Renders a labelled spin editor for an integer rows-per-page value. Each change goes straight to
 * the parent's ValueChanged; the parent owns the value.
 */
using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// A compact whole-number spin box for a grid's rows-per-page, shown inline in the grid toolbar.
/// </summary>
public class GridPageSizeSelector : ComponentBase
{
    [Parameter]
    public int Value { get; set; }

    [Parameter]
    public EventCallback<int> ValueChanged { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", (object)"grid-page-size-selector d-flex align-items-center gap-2");
        __builder.AddMarkupContent(2, "<span class=\"grid-page-size-label\">Rows per page</span>\r\n    ");
        // ValueChanged is rewrapped with this as receiver, so the parent's handler runs first and
        // then this component re-renders with whatever Value the parent passes back.
        global::__Blazor.Best.Controls.GridPageSizeSelector.TypeInference.CreateDxSpinEdit_0<int>(__builder, 3, 4, this.Value, 5, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>((object)this, this.ValueChanged), 6, new System.Nullable<bool>(false), 7, 1, 8, 1, 9, false, 10, "grid-page-size-input");
        __builder.CloseElement();
    }
}
