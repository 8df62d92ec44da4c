/*
 * Renders a page title as an h1 inside a page-header div, building the markup in code. A null
 * Title gives an empty heading.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Core.Components.Layout;

/// <summary>The heading at the top of a page.</summary>
public class PageHeader : ComponentBase
{
    [Parameter] public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match elements between renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");
        builder.OpenElement(2, "h1");
        builder.AddAttribute(3, "class", "page-title");
        builder.AddContent(4, Title);
        builder.CloseElement();
        builder.CloseElement();
    }
}
