/*
 * Renders a logo lockup from three branding components in a fixed order: mark, wordmark, then
 * badge. All three are sized from the one Height value.
 */
using Best.Components.Branding;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components;

public class BestLockup : ComponentBase
{
    [Parameter]
    public string CssClass { get; set; }

    /// <summary>
    /// Defaults to 20. It is passed to each child as a string, so the mark receives "20" through
    /// its Size parameter.
    /// </summary>
    [Parameter]
    public int Height { get; set; } = 20;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals so Blazor's diff can match frames across
        // renders. Keep them unique and increasing when inserting pieces.
        builder.OpenComponent<LogoMark>(0);
        builder.AddComponentParameter(1, "Size", Height.ToString());
        builder.AddComponentParameter(2, "CssClass", "page-header-mark");
        builder.CloseComponent();
        // Emits whitespace text between sibling components.
        builder.AddMarkupContent(3, "\r\n");

        builder.OpenComponent<LogoWordmark>(4);
        builder.AddComponentParameter(5, "Height", Height.ToString());
        builder.AddComponentParameter(6, "CssClass", "page-header-wordmark");
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n");

        builder.OpenComponent<LogoBadge>(8);
        builder.AddComponentParameter(9, "Height", Height.ToString());
        builder.AddComponentParameter(10, "CssClass", "page-header-badge");
        builder.CloseComponent();
    }
}
