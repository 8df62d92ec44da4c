/*
 * Draws the company symbol as an inline SVG: one path filled with currentColor, so the parent's
 * CSS text colour sets its colour, scaled into a square box whose side comes from Size.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Branding;

/// <summary>
/// The company symbol. It is a single path and takes its colour from the text colour.
/// </summary>
public class LogoMark : ComponentBase
{
    /// <summary>The rendered size in CSS pixels, used for both the width and the height.</summary>
    [Parameter] public string Size { get; set; } = "28";
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // The viewBox leaves 6 units around the path on every side: the path runs from x 198.85 to
        // 314.10 and from y 83.32 to 180.14, and the box spans 192.85 to 320.10 and 77.32 to
        // 186.14.
        builder.AddAttribute(1, "viewBox", "192.85 77.32 127.25 108.82");
        builder.AddAttribute(2, "xmlns", "http://www.w3.org/2000/svg");
        builder.AddAttribute(3, "class", CssClass);
        builder.AddAttribute(4, "width", Size);
        // The viewBox is wider than it is tall, so SVG's default aspect-ratio handling fits it by
        // width. A Size of 28 scales by 28/127.25, so the symbol is about 24 pixels high with
        // roughly 2 pixels blank above and below.
        builder.AddAttribute(5, "height", Size);
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.AddMarkupContent(7, "<path d=\"M 198.85 124.62 C 198.85 124.62 204.45 127.65 207.95 136.98 C 211.45 146.31 220.08 169.41 226.38 180.14 L 246.44 180.14 C 246.44 180.14 252.28 173.73 256.85 155.68 C 261.15 158.49 267.73 163.16 273.27 168.71 C 282.37 177.80 283.30 180.14 283.30 180.14 C 283.30 180.14 287.04 179.67 287.97 174.30 C 288.90 168.94 287.97 164.97 287.97 164.97 C 287.97 164.97 281.67 157.98 275.60 152.84 C 269.54 147.71 263.24 142.81 263.24 142.81 C 263.24 142.81 296.83 114.12 302.90 108.28 C 308.96 102.45 313.16 97.09 313.16 97.09 L 314.10 83.32 C 314.10 83.32 304.30 87.52 297.53 92.66 C 292.26 96.65 271.97 115.82 263.27 124.08 C 265.94 110.06 267.99 98.32 268.14 94.75 C 268.37 89.16 268.14 83.32 268.14 83.32 L 256.71 83.32 C 256.71 83.32 251.34 95.69 248.78 104.55 C 246.21 113.42 234.78 168.71 234.78 168.71 C 234.78 168.71 220.08 133.48 218.22 128.35 C 216.35 123.22 210.52 123.92 207.72 123.92 C 204.92 123.92 198.85 124.62 198.85 124.62 Z\" fill=\"currentColor\"></path>");
        builder.CloseElement();
    }
}
