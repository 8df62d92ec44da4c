using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Branding;

/// <summary>
/// A rounded badge naming the trade lines, drawn in the current text colour.
/// </summary>
public class LogoBadge : ComponentBase
{
    /// <summary>Height in CSS pixels. The width follows the 417:52 aspect ratio.</summary>
    [Parameter] public string Height { get; set; } = "26";
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // The viewBox is 417 by 52. Only the height is set, so the width scales by that ratio: at
        // the default 26 px height the badge is 208.5 px wide.
        builder.AddAttribute(1, "viewBox", "0 0 417 52");
        builder.AddAttribute(2, "xmlns", "http://www.w3.org/2000/svg");
        builder.AddAttribute(3, "class", CssClass);
        builder.AddAttribute(4, "height", Height);
        // Marked aria-hidden, so screen readers skip the graphic.
        builder.AddAttribute(5, "aria-hidden", "true");
        // The rectangle is inset by 1.5 so its 2-unit stroke stays inside the viewBox. An rx of
        // 24.5, half of the height of 49, gives fully round ends.
        builder.AddMarkupContent(6, "<rect x=\"1.5\" y=\"1.5\" width=\"414\" height=\"49\" rx=\"24.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"></rect>\r\n    ");
        // x 208.5 is half of 417, and with a middle anchor this centres the text across the badge.
        builder.AddMarkupContent(7, "<text x=\"208.5\" y=\"27\" text-anchor=\"middle\" dominant-baseline=\"central\" font-family=\"'Segoe UI', Arial, sans-serif\" font-weight=\"700\" font-size=\"24\" fill=\"currentColor\">Construction | Interior | Exterior</text>");
        builder.CloseElement();
    }
}
