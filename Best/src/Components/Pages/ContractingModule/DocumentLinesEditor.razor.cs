/*
 * Renders an editable table of document lines in sort order, where ordinary lines carry
 * measurement, unit, rate and an optional GST percent, and section headings show only a
 * description. Every edit, add, remove or move changes the objects in the shared Lines list in
 * place, then raises Changed so the owner can recompute or save. Because each callback is created
 * with this component as receiver, the table also re-renders after each handler. After rendering,
 * JavaScript is set up once against the root element id and is asked to focus the last row
 * whenever a row was just added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Controls;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule;

public class DocumentLinesEditor<TLine> : ComponentBase where TLine : DocumentLine, new()
{
    /// <summary>
    /// Shared by every instance of the generic type; nothing in this class reads or writes it.
    /// </summary>
    private static int instanceCount;
    /// <summary>
    /// Used as the id of the root div and passed to both JavaScript calls, so the scripts work only
    /// inside this table.
    /// </summary>
    private readonly string rootId;
    /// <summary>
    /// Ensures documentLines.init runs once per component instance, on the first render that
    /// reaches OnAfterRenderAsync.
    /// </summary>
    private bool keyboardBound;
    /// <summary>
    /// Set by AddLine and AddSection and cleared after the next render, so focus moves only once
    /// per added row.
    /// </summary>
    private bool shouldFocusNewRow;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// The list is owned by the parent and changed in place; the component never replaces it with a
    /// new list.
    /// </summary>
    [Parameter] public List<TLine> Lines { get; set; } = [];
    [Parameter] public EventCallback Changed { get; set; }
    [Parameter] public bool ShowGstPercent { get; set; }
    [Parameter] public decimal DefaultGstPercent { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames between renders;
    /// branches that may be skipped, such as the GST header and cells, use their own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "doc-lines");
        builder.AddAttribute(2, "id", rootId);

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "table table-sm align-middle mb-2");
        builder.OpenElement(5, "thead");
        builder.OpenElement(6, "tr");
        builder.AddMarkupContent(7, "<th class=\"doc-lines-no\">#</th>");
        builder.AddMarkupContent(8, "<th>Description of work</th>");
        builder.AddMarkupContent(9, "<th class=\"doc-lines-num\">Measurement</th>");
        builder.AddMarkupContent(10, "<th class=\"doc-lines-unit\">Unit</th>");
        builder.AddMarkupContent(11, "<th class=\"doc-lines-num\">Rate</th>");
        if (ShowGstPercent)
            builder.AddMarkupContent(12, "<th class=\"doc-lines-gst\">GST %</th>");
        builder.AddMarkupContent(13, "<th class=\"doc-lines-num text-end\">Amount</th><th class=\"doc-lines-actions\"></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "tbody");
        var number = 0;
        // Rows are numbered in sort order, and section headings do not use a number: heading,
        // line, line, heading, line shows "", 1, 2, "", 3.
        foreach (var line in Ordered())
        {
            builder.OpenElement(16, "tr");
            builder.AddAttribute(17, "class", line.IsSectionHeader ? "doc-line-section" : null);
            // Keying by the line object keeps each row's editors attached to the same line when a
            // move changes the row order.
            builder.SetKey(line);

            builder.OpenElement(18, "td");
            builder.AddAttribute(19, "class", "doc-lines-no");
            builder.AddContent(20, line.IsSectionHeader ? "" : (++number).ToString());
            builder.CloseElement();

            builder.OpenElement(22, "td");
            builder.OpenComponent<DxTextBox>(23);
            builder.AddComponentParameter(24, "NullText", line.IsSectionHeader ? "Section heading, e.g. UPVC CUPBOARD WORK" : "Description of work");
            builder.AddComponentParameter(25, "Text", line.Description);
            // Each foreach iteration has its own line variable, so this callback always updates
            // the line of its own row.
            builder.AddComponentParameter(26, "TextChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                line.Description = value;
                return NotifyChanged();
            }));
            // The expression tells the editor which field it is bound to, in the same way two-way
            // binding would.
            Expression<Func<string>> descriptionExpression = () => line.Description;
            builder.AddComponentParameter(27, "TextExpression", descriptionExpression);
            builder.CloseComponent();
            builder.CloseElement();

            if (line.IsSectionHeader)
            {
                builder.OpenElement(28, "td");
                // Covers the Measurement, Unit, Rate and Amount columns, plus GST % when it is
                // shown, so the Remove and move buttons stay in the last column.
                builder.AddAttribute(29, "colspan", ShowGstPercent ? 5 : 4);
                builder.AddAttribute(30, "class", "text-muted small");
                builder.AddContent(31, "Section heading");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(32, "td");
                builder.OpenComponent<DxSpinEdit<decimal>>(33);
                builder.AddComponentParameter(34, "ShowSpinButtons", false);
                // A minimum of 0 stops negative measurements. The same rule applies to Rate below.
                builder.AddComponentParameter(35, "MinValue", 0m);
                builder.AddComponentParameter(36, "MaxValue", 9999999999999m);
                builder.AddComponentParameter(37, "DisplayFormat", "N2");
                builder.AddComponentParameter(38, "CssClass", "amount-field");
                builder.AddComponentParameter(39, "Value", line.Quantity);
                builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                {
                    line.Quantity = value;
                    return NotifyChanged();
                }));
                Expression<Func<decimal>> quantityExpression = () => line.Quantity;
                builder.AddComponentParameter(41, "ValueExpression", quantityExpression);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(43, "td");
                builder.OpenComponent<DxComboBox<string, string>>(44);
                builder.AddComponentParameter(45, "Data", UnitsOfMeasure.Suggested);
                builder.AddComponentParameter(46, "AllowUserInput", true);
                builder.AddComponentParameter(47, "SearchMode", ListSearchMode.AutoSearch);
                builder.AddComponentParameter(48, "NullText", "unit");
                builder.AddComponentParameter(49, "Text", line.Unit);
                builder.AddComponentParameter(50, "TextChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    line.Unit = value;
                    return NotifyChanged();
                }));
                Expression<Func<string>> unitExpression = () => line.Unit;
                builder.AddComponentParameter(51, "TextExpression", unitExpression);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(53, "td");
                builder.OpenComponent<DxSpinEdit<decimal>>(54);
                builder.AddComponentParameter(55, "ShowSpinButtons", false);
                builder.AddComponentParameter(56, "MinValue", 0m);
                builder.AddComponentParameter(57, "MaxValue", 9999999999999m);
                builder.AddComponentParameter(58, "DisplayFormat", "N2");
                builder.AddComponentParameter(59, "CssClass", "amount-field");
                builder.AddComponentParameter(60, "Value", line.Rate);
                builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                {
                    line.Rate = value;
                    return NotifyChanged();
                }));
                Expression<Func<decimal>> rateExpression = () => line.Rate;
                builder.AddComponentParameter(62, "ValueExpression", rateExpression);
                builder.CloseComponent();
                builder.CloseElement();

                // The GST cell needs the InvoiceLine cast because GstPercent is defined on that
                // type and not on DocumentLine.
                if (ShowGstPercent && line is InvoiceLine invoiceLine)
                {
                    builder.OpenElement(63, "td");
                    builder.OpenComponent<DxSpinEdit<decimal>>(64);
                    builder.AddComponentParameter(65, "ShowSpinButtons", false);
                    builder.AddComponentParameter(66, "MinValue", 0m);
                    builder.AddComponentParameter(67, "MaxValue", 100m);
                    // Displays 18 as "18" and 12.5 as "12.5", unlike the N2 format used for
                    // measurement and rate.
                    builder.AddComponentParameter(68, "DisplayFormat", "0.##");
                    builder.AddComponentParameter(69, "CssClass", "amount-field line-gst-percent");
                    builder.AddComponentParameter(70, "Value", invoiceLine.GstPercent);
                    builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                    {
                        invoiceLine.GstPercent = value;
                        return NotifyChanged();
                    }));
                    Expression<Func<decimal>> gstExpression = () => invoiceLine.GstPercent;
                    builder.AddComponentParameter(72, "ValueExpression", gstExpression);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "class", "text-end doc-lines-amount");
                // Amount is shown read-only; the edits above change its inputs, and the callback
                // re-render refreshes it.
                builder.AddContent(75, line.Amount.ToString("N2"));
                builder.CloseElement();
            }

            builder.OpenElement(76, "td");
            builder.AddAttribute(77, "class", "doc-lines-actions text-nowrap");
            builder.OpenComponent<RowMoveButtons>(78);
            builder.AddComponentParameter(79, "Move", EventCallback.Factory.Create<int>(this, step => Move(line, step)));
            builder.CloseComponent();
            builder.OpenComponent<RowRemoveButton>(81);
            builder.AddComponentParameter(82, "CssClass", "doc-line-remove");
            builder.AddComponentParameter(83, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(line)));
            builder.AddComponentParameter(84, "Title", "Remove (Ctrl+Delete)");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "d-flex gap-2 align-items-center flex-wrap");
        builder.OpenComponent<AddRowButton>(88);
        builder.AddComponentParameter(89, "Text", "Add line");
        builder.AddComponentParameter(90, "CssClass", "add-line-btn");
        builder.AddComponentParameter(91, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
        builder.AddComponentParameter(92, "Title", "Add line (Ctrl+L)");
        builder.CloseComponent();
        builder.OpenComponent<AddRowButton>(94);
        builder.AddComponentParameter(95, "Text", "Add section heading");
        builder.AddComponentParameter(96, "CssClass", "add-section-btn");
        builder.AddComponentParameter(97, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddSection));
        builder.AddComponentParameter(98, "Title", "Add section heading (Ctrl+H)");
        builder.CloseComponent();
        builder.OpenElement(100, "span");
        builder.AddAttribute(101, "class", "ms-auto fw-semibold doc-lines-total");
        builder.AddContent(102, "Lines total: ");
        // Sums Amount over every entry in Lines, headings included, in list order rather than sort
        // order.
        builder.AddContent(103, Lines.Sum(l => l.Amount).ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The own flag is used instead of firstRender so that init is attempted only once, even across
    /// later renders.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!keyboardBound)
        {
            keyboardBound = true;
            await JS.InvokeVoidAsync("documentLines.init", rootId);
        }
        if (shouldFocusNewRow)
        {
            shouldFocusNewRow = false;
            // A new row always gets the highest SortOrder, so after the ordered render it is the
            // last row in the table.
            await JS.InvokeVoidAsync("documentLines.focusLastRow", rootId);
        }
    }

    /// <summary>
    /// Materialised as a list, so any change a callback makes to Lines cannot disturb an
    /// enumeration in progress. OrderBy is stable, so lines with equal SortOrder keep their list
    /// order.
    /// </summary>
    private IEnumerable<TLine> Ordered() => Lines.OrderBy(l => l.SortOrder).ToList();

    /// <summary>
    /// Returns 1 for an empty list and one more than the current maximum otherwise. For orders 1, 2
    /// and 5 it returns 6, because gaps left by removals are not closed.
    /// </summary>
    private int NextSortOrder() => Lines.Count == 0 ? 1 : Lines.Max(l => l.SortOrder) + 1;

    private Task AddLine()
    {
        var line = new TLine { SortOrder = NextSortOrder() };
        // Only invoice lines get the default GST; section headings added by AddSection keep the
        // type's default.
        if (line is InvoiceLine invoiceLine)
            invoiceLine.GstPercent = DefaultGstPercent;
        Lines.Add(line);
        shouldFocusNewRow = true;
        return NotifyChanged();
    }

    private Task AddSection()
    {
        Lines.Add(new TLine { SortOrder = NextSortOrder(), IsSectionHeader = true });
        shouldFocusNewRow = true;
        return NotifyChanged();
    }

    private Task Remove(TLine line)
    {
        // Later SortOrder values are not renumbered. If the line is no longer in the list, nothing
        // is removed, but Changed is still raised.
        Lines.Remove(line);
        return NotifyChanged();
    }

    private Task Move(TLine line, int direction)
    {
        var ordered = Ordered().ToList();
        var index = ordered.IndexOf(line);
        var target = index + direction;
        // A stale line that is no longer in the list, or a step past either end, returns without
        // raising Changed.
        if (index < 0 || target < 0 || target >= ordered.Count) return Task.CompletedTask;
        (ordered[target].SortOrder, line.SortOrder) = (line.SortOrder, ordered[target].SortOrder);
        return NotifyChanged();
    }

    /// <summary>
    /// When the parent has bound no handler, the default EventCallback completes at once.
    /// </summary>
    private Task NotifyChanged() => Changed.InvokeAsync();
}
