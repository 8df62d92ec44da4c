/*
 * Writes the bar's render tree by hand with fixed sequence numbers 0 to 9 on one wrapping div.
 * DateField and Button each wrap their frames in a region, so their inner numbering restarts at 0
 * and cannot clash with the outer numbers. Load and Export appear only when a delegate is bound,
 * and Print only when PrintUrl is set. Print navigates instead of invoking a callback. Every
 * element id comes either from an explicit parameter or from IdPrefix plus a fixed suffix.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

// What ReportFilterBar draws (its other file holds the parameters but no markup): the From/To dates (or the
// single "as on" date), the caller's filters, the Load, Export and Print buttons where they are wired, then
// the caller's own content.
public partial class ReportFilterBar<TDate>
{
    /// <summary>
    /// Optional id overrides. When one is null, the id falls back to IdPrefix plus "LoadButton",
    /// "ExportButton" or "PrintButton".
    /// </summary>
    [Parameter] public string? LoadButtonId { get; set; }
    [Parameter] public string? ExportButtonId { get; set; }
    [Parameter] public string? PrintButtonId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", BarId);
        builder.AddAttribute(2, "class", "report-filter-bar d-flex flex-wrap align-items-end gap-2 mb-3");
        // Both branches start at sequence 3, so the first date field keeps the same slot in either
        // mode. Only range mode also uses 4.
        if (IsSingleDate)
        {
            DateField(builder, 3, "AsOn", AsOnCaption, AsOn, AsOnChanged, AsOnExpression, AsOnNullText);
        }
        else
        {
            DateField(builder, 3, "From", "From", From, FromChanged, FromExpression, FromNullText);
            DateField(builder, 4, "To", "To", To, ToChanged, ToExpression, ToNullText);
        }
        builder.AddContent(5, Filters);

        // The CSS class is a fixed marker class plus the caller's class, trimmed. With
        // LoadCssClass null, "report-load-btn " + null gives "report-load-btn ", and TrimEnd
        // leaves "report-load-btn".
        if (OnLoad.HasDelegate)
            Button(builder, 6, LoadButtonId ?? IdPrefix + "LoadButton", LoadText, ("report-load-btn " + LoadCssClass).TrimEnd(), LoadEnabled,
                ButtonRenderStyle.Primary, EventCallback.Factory.Create<MouseEventArgs>(this, OnLoad), null);
        if (OnExport.HasDelegate)
            Button(builder, 7, ExportButtonId ?? IdPrefix + "ExportButton", ExportText, ("report-export-btn " + ExportCssClass).TrimEnd(), ExportEnabled,
                ButtonRenderStyle.Secondary, EventCallback.Factory.Create<MouseEventArgs>(this, OnExport), null);
        // Print passes a default callback and the URL, so Button sets NavigateUrl instead of
        // Click.
        if (!string.IsNullOrEmpty(PrintUrl))
            Button(builder, 8, PrintButtonId ?? IdPrefix + "PrintButton", PrintText, ("report-print-btn " + PrintCssClass).TrimEnd(), PrintEnabled,
                ButtonRenderStyle.Secondary, default, PrintUrl);

        builder.AddContent(9, ChildContent);
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a label and an AppDateEdit that share one id, so the label's for attribute points at
    /// the input. For example, IdPrefix "Sales" with name "From" gives "SalesFromInput". The
    /// changed callback is re-created with this component as the receiver.
    /// </summary>
    private void DateField(RenderTreeBuilder builder, int sequence, string name, string caption, TDate value,
        EventCallback<TDate> changed, System.Linq.Expressions.Expression<Func<TDate>> expression, string nullText)
    {
        var inputId = IdPrefix + name + "Input";
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "report-filter-date");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label mb-1 small");
        builder.AddAttribute(4, "for", inputId);
        builder.AddContent(5, caption);
        builder.CloseElement();
        builder.OpenComponent<AppDateEdit<TDate>>(6);
        builder.AddComponentParameter(7, "InputId", inputId);
        builder.AddComponentParameter(8, "Date", value);
        builder.AddComponentParameter(9, "DateChanged", EventCallback.Factory.Create<TDate>(this, changed));
        builder.AddComponentParameter(10, "DateExpression", expression);
        builder.AddComponentParameter(11, "NullText", nullText);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Exactly one of Click or NavigateUrl is set, chosen by whether url is null. They use
    /// different sequence numbers, 6 and 7, so switching between the two never reuses the same
    /// frame.
    /// </summary>
    private static void Button(RenderTreeBuilder builder, int sequence, string id, string text, string css, bool enabled,
        ButtonRenderStyle style, EventCallback<MouseEventArgs> click, string? url)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Text", text);
        builder.AddComponentParameter(3, "CssClass", css);
        builder.AddComponentParameter(4, "Enabled", enabled);
        builder.AddComponentParameter(5, "RenderStyle", style);
        if (url is null)
            builder.AddComponentParameter(6, "Click", click);
        else
            builder.AddComponentParameter(7, "NavigateUrl", url);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
