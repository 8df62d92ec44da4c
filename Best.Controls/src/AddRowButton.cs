/*
 * Renders an outlined, secondary-style DevExpress DxButton that holds a small plus icon followed
 * by the Text label, for adding rows in grid inline editing. Click, Enabled and Title are passed
 * through, and tabindex -1 takes the button out of keyboard tab order.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

/// <summary>
/// Small icon + text add-row button for grid inline rows.
/// </summary>
public class AddRowButton : ComponentBase
{
    [Parameter]
    public EventCallback<MouseEventArgs> Click { get; set; }

    [Parameter]
    public string? Title { get; set; }

    [Parameter, EditorRequired]
    public string Text { get; set; } = string.Empty;

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public string? CssClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxButton>(0);
        // The add-row-btn class is always applied. A null CssClass joins as an empty string,
        // giving "add-row-btn ".
        builder.AddComponentParameter(1, "CssClass", "add-row-btn " + CssClass);
        builder.AddComponentParameter(2, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Click));
        builder.AddComponentParameter(3, "Enabled", Enabled);
        builder.AddComponentParameter(4, "title", Title);
        builder.AddComponentParameter(5, "tabindex", "-1");
        builder.AddComponentParameter(6, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(7, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        // The lambda discards its RenderFragment argument and always returns RenderContent as the
        // button's content.
        builder.AddAttribute(8, "ChildContent", (RenderFragment<RenderFragment>)(_ => RenderContent));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers continue from 9 after the outer builder's numbers. The icon uses the plus
    /// symbol from the DevExpress resource sprite at a fixed 11-pixel size and is hidden from
    /// screen readers.
    /// </summary>
    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenElement(9, "span");
        content.AddAttribute(10, "class", "d-inline-flex align-items-center gap-1");
        content.AddMarkupContent(11, "<svg width=\"11\" height=\"11\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" fill=\"currentColor\"><use href=\"_content/DevExpress.Blazor.Resources/dx-blazor.svg#dx-plus\"></use></svg>\r\n        ");
        content.OpenElement(12, "span");
        content.AddContent(13, Text);
        content.CloseElement();
        content.CloseElement();
    }
}
