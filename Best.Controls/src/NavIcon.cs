using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Controls
{
    /// <summary>
    /// Renders an icon from a folder as a file-based icon reference
    /// (<c>&lt;img src="icons/dx/&lt;Name&gt;.svg"&gt;</c>) instead of an inline <c>&lt;svg&gt;</c>.
    /// The folder defaults to <c>icons/dx/</c>, but any folder relative to the site root works.
    /// </summary>
    /// <example><c>&lt;NavIcon Name="pencil" /&gt;</c> renders <c>&lt;img src="icons/dx/pencil.svg" /&gt;</c>.</example>
    public class NavIcon : ComponentBase
    {
        /// <summary>The icon file name, without extension (e.g. "list").</summary>
        [Parameter, EditorRequired] public string Name { get; set; } = "list";

        /// <summary>Optional additional CSS classes.</summary>
        [Parameter] public string? CssClass { get; set; }

        /// <summary>The folder (with trailing slash, relative to the site root) holding the SVG files.</summary>
        [Parameter] public string IconBasePath { get; set; } = "icons/dx/";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            // With no CssClass the class is "nav-icon " with a trailing space.
            builder.AddAttribute(1, "class", "nav-icon " + CssClass);
            builder.AddAttribute(2, "aria-hidden", "true");
            builder.OpenElement(3, "img");
            // IconBasePath is concatenated as is, so it must end with a slash; "icons/dx" plus
            // "pencil" would give "icons/dxpencil.svg".
            builder.AddAttribute(4, "src", IconBasePath + Name + ".svg");
            // An empty alt marks the image as decorative, matching aria-hidden on the wrapper.
            builder.AddAttribute(5, "alt");
            builder.AddAttribute(6, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
