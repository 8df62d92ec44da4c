/*
 * Renders one print icon whose title always includes Ctrl+P. It is a button when OnPrint has a
 * handler and otherwise a link to Href.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

/// <summary>
/// The Print command as an icon button: a button raising <see cref="OnPrint"/> when a handler is
/// set, otherwise a link to <see cref="Href"/>.
/// </summary>
public class GridPrintLink : ComponentBase
{
    [Parameter]
    public string Href { get; set; } = string.Empty;

    [Parameter]
    public EventCallback OnPrint { get; set; }

    [Parameter]
    public string Title { get; set; } = "Print";

    /// <summary>
    /// Appends the shortcut only when it is missing, using an ordinal, case-sensitive check:
    /// "Print" becomes "Print (Ctrl+P)", while "Print (Ctrl+P)" stays as it is.
    /// </summary>
    private string TitleWithKey =>
        Title.Contains("Ctrl+P", StringComparison.Ordinal) ? Title : Title + " (Ctrl+P)";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A set handler takes precedence, and Href is then ignored.
        if (OnPrint.HasDelegate)
        {
            __builder.OpenElement(0, "button");
            // type=button stops the click from submitting any enclosing form. tabindex -1 keeps
            // the icon out of the Tab order while it can still be clicked.
            __builder.AddAttribute(1, "type", (object)"button");
            __builder.AddAttribute(2, "class", (object)"grid-print-link btn btn-link p-0 border-0");
            __builder.AddAttribute(3, "title", (object)TitleWithKey);
            __builder.AddAttribute(4, "tabindex", (object)"-1");
            __builder.AddAttribute(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, this.OnPrint));
            // Keeps the click from bubbling up to click handlers on enclosing elements.
            __builder.AddEventStopPropagationAttribute(6, "onclick", true);
            __builder.AddMarkupContent(7, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" fill=\"currentColor\"><path d=\"M4 1h8v3H4V1zm-2 4h12a1 1 0 0 1 1 1v5h-3v-2H4v2H1V6a1 1 0 0 1 1-1zm2 5h8v5H4v-5zm9-3.5a.75.75 0 1 0 0 1.5.75.75 0 0 0 0-1.5z\"></path></svg>");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(8, "a");
            __builder.AddAttribute(9, "class", (object)"grid-print-link");
            __builder.AddAttribute(10, "href", (object)this.Href);
            __builder.AddAttribute(11, "title", (object)this.TitleWithKey);
            // The link also stops bubbling, so both branches look the same to surrounding
            // handlers, while the browser still follows Href.
            __builder.AddEventStopPropagationAttribute(12, "onclick", true);
            __builder.AddMarkupContent(13, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" aria-hidden=\"true\" fill=\"currentColor\"><path d=\"M4 1h8v3H4V1zm-2 4h12a1 1 0 0 1 1 1v5h-3v-2H4v2H1V6a1 1 0 0 1 1-1zm2 5h8v5H4v-5zm9-3.5a.75.75 0 1 0 0 1.5.75.75 0 0 0 0-1.5z\"></path></svg>");
            __builder.CloseElement();
        }
    }
}
