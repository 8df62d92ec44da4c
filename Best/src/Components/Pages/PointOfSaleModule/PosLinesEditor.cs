/*
 * Renders a document's lines either as plain text or as rows of DevExpress editors, and writes
 * every edit straight into the host's Lines list before raising Changed. Value edits go through
 * Set, which recalculates the line's totals with PosTotals.Recalculate. Picking a product goes
 * through ProductPicked, which fills rate, GST, discount, bin, quantity and expiry from the
 * product. Adding, removing, moving and scanning also change the list in place. After the first
 * editable render, the documentLines script is bound to the root element id. When scanning is on,
 * a DotNetObjectReference lets the script call Scan, and Dispose releases that reference. With
 * KeepEmptyRow set, EnsureEmptyRow keeps a blank trailing row, and moving never touches it.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Document lines drawn as a table of editors that the documentLines script
/// walks with the keyboard; the 'Add line' button sits after the last line.
///
/// It draws the table only. The footer and the action buttons belong to the
/// screen that embeds it.
/// </summary>
public class PosLinesEditor<TLine> : ComponentBase, IDisposable where TLine : PosLine, new()
{
    /// <summary>Distinct ids across the whole process, for the element ids and
    /// for the keyboard hook, which must target this editor and not another.</summary>
    private static int instanceCount;

    /// <summary>
    /// Interlocked.Increment keeps the counter correct when editors are created on different
    /// threads. The first editor gets "lines-1" and the second "lines-2". The scan box id and the
    /// scan message id are built from this id by adding "-scan" and "-scan-message".
    /// </summary>
    private readonly string rootId = $"lines-{Interlocked.Increment(ref instanceCount)}";
    /// <summary>
    /// Set once the script is bound. If the editor starts read-only, no binding happens; it happens
    /// on the first render after ReadOnly turns false.
    /// </summary>
    private bool keyboardBound;
    /// <summary>
    /// Set by AddLine and cleared in OnAfterRenderAsync. The new row only exists in the page after
    /// the render, so focusing has to wait until then.
    /// </summary>
    private bool shouldFocusNewRow;
    /// <summary>
    /// Picks the red or green style for the scan message; it is true when the last scan found no
    /// product.
    /// </summary>
    private bool scanFailed;
    /// <summary>
    /// Mirrors the scan box on every keystroke. Scan empties it once a code has been handled.
    /// </summary>
    private string scanText;
    /// <summary>
    /// Only Scan sets this. Any edit, pick, move, add or remove sets it back to null, which hides
    /// the message.
    /// </summary>
    private string scanMessage;
    /// <summary>
    /// Only created when the scan hook is bound, so it stays null for editors without scanning.
    /// </summary>
    private DotNetObjectReference<PosLinesEditor<TLine>> self;

    [Inject] private IJSRuntime JS { get; set; }

    // ---------------------------------------------------------------
    // parameters
    // ---------------------------------------------------------------
    [Parameter, EditorRequired] public List<TLine> Lines { get; set; }

    /// <summary>
    /// Used directly by ProductOf and ChoicesFor with no null check, so it has to be set.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<Product> Products { get; set; }

    /// <summary>What each product has on hand and reserved at the document's
    /// location; drawn as an 'Available' column.</summary>
    [Parameter] public IReadOnlyDictionary<int, StockFigure> Stock { get; set; }

    /// <summary>
    /// Raised after every change to the list or to a line, once the line's totals (where they
    /// apply) have been recalculated.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>True when the lines are only shown: they are drawn as text,
    /// without the add, move and remove buttons.</summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>Shows the 'Available' column.</summary>
    [Parameter] public bool ShowStock { get; set; }

    /// <summary>Shows the rate and amount columns.</summary>
    [Parameter] public bool ShowRate { get; set; } = true;

    /// <summary>Shows the 'Disc %' column.</summary>
    [Parameter] public bool ShowDiscount { get; set; } = true;

    /// <summary>Shows the 'GST %' column.</summary>
    [Parameter] public bool ShowGst { get; set; } = true;

    /// <summary>Shows the batch and expiry columns; picking a perishable
    /// product sets its expiry from the product's shelf life.</summary>
    [Parameter] public bool ShowBatch { get; set; }

    /// <summary>True when a picked product is priced at cost and gets no
    /// clearance discount.</summary>
    [Parameter] public bool AtCost { get; set; }

    /// <summary>True when a quantity may be negative.</summary>
    [Parameter] public bool Signed { get; set; }

    /// <summary>True when a line asking for more than is available is flagged.</summary>
    [Parameter] public bool TakesStock { get; set; }

    /// <summary>True when the rates already include tax.</summary>
    [Parameter] public bool TaxInclusive { get; set; }

    /// <summary>The label for the rate column.</summary>
    [Parameter] public string RateCaption { get; set; } = "Rate";

    /// <summary>The label for the quantity column.</summary>
    [Parameter] public string QuantityCaption { get; set; } = "Qty";

    /// <summary>The CSS max-height of the scrolled table. Leave it unset and
    /// the table is as tall as its rows.</summary>
    [Parameter] public string MaxHeight { get; set; }

    /// <summary>Shows the buttons that move a line up or down.</summary>
    [Parameter] public bool ShowMove { get; set; }

    /// <summary>True when the 'Add line' button sits on the last line rather
    /// than under the table.</summary>
    [Parameter] public bool RowAdd { get; set; }

    /// <summary>True when an empty row is always kept at the end for the next
    /// product.</summary>
    [Parameter] public bool KeepEmptyRow { get; set; }

    /// <summary>Handed to the keyboard script as the place to leave the table
    /// for.</summary>
    [Parameter] public string ExitTo { get; set; }

    /// <summary>
    /// Shows the scan box above the table. It is never drawn in read-only mode. It is read only
    /// when the script is first bound, so it decides whether initScan runs.
    /// </summary>
    [Parameter] public bool ShowScan { get; set; }

    /// <summary>The date a perishable product's expiry is counted from; sent in
    /// by the host rather than read off the clock here.</summary>
    [Parameter] public DateTime Today { get; set; }

    // ---------------------------------------------------------------
    // rendering
    // ---------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The script finds the editor through the id on this root div. Blazor leaves out an
        // attribute whose value is null, so data-exit-to is missing when ExitTo is unset.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "doc-lines pos-lines");
        builder.AddAttribute(2, "id", rootId);
        builder.AddAttribute(3, "data-exit-to", ExitTo);

        if (ShowScan && !ReadOnly)
        {
            // The text box updates on every input, so scanText always holds what is typed. The
            // fixed InputId lets the script find this input under the editor's own root id.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "pos-scan d-flex align-items-center gap-2 flex-wrap mb-2");
            builder.OpenComponent<DxTextBox>(6);
            builder.AddComponentParameter(7, "Text", scanText);
            builder.AddComponentParameter(8, "TextChanged", EventCallback.Factory.Create<string>(this, text => { scanText = text; }));
            builder.AddComponentParameter(9, "BindValueMode", BindValueMode.OnInput);
            builder.AddComponentParameter(10, "NullText", "Scan a barcode / QR code, or type the product code and press Enter");
            builder.AddComponentParameter(11, "CssClass", "pos-scan-box");
            builder.AddComponentParameter(12, "InputCssClass", "pos-scan-input");
            builder.AddComponentParameter(13, "InputId", rootId + "-scan");
            builder.AddComponentParameter(14, "ValidationEnabled", (bool?)false);
            builder.CloseComponent();

            // The message span sits next to the box. It is drawn only between a scan that reported
            // something and the next edit.
            if (scanMessage != null)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "small " + (scanFailed ? "text-danger" : "text-success"));
                builder.AddAttribute(17, "id", rootId + "-scan-message");
                builder.AddContent(18, scanMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // With MaxHeight unset, both attributes are null and dropped, which leaves a plain wrapper
        // div. With MaxHeight set to "300px", the wrapper gets the scroll class and "max-height:
        // 300px;".
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", MaxHeight == null ? null : "pos-lines-scroll");
        builder.AddAttribute(21, "style", MaxHeight == null ? null : "max-height: " + MaxHeight + ";");
        builder.OpenElement(22, "table");
        builder.AddAttribute(23, "class", "table table-sm align-middle mb-2");

        // Each header cell is drawn under the same flag as its body cell, so the columns line up.
        // ShowRate controls two separate columns, rate and amount, with the Disc % and GST %
        // columns between them.
        builder.OpenElement(24, "thead");
        builder.OpenElement(25, "tr");
        builder.AddMarkupContent(26, "<th class=\"doc-lines-no\">#</th>");
        builder.AddMarkupContent(27, "<th>Product</th>");
        if (ShowStock)
        {
            builder.AddMarkupContent(28, "<th class=\"pos-col-stock text-end\">Available</th>");
        }

        if (ShowBatch)
        {
            builder.AddMarkupContent(29, "<th class=\"pos-col-batch\">Batch</th>");
            builder.AddMarkupContent(30, "<th class=\"pos-col-expiry\">Expiry</th>");
        }

        builder.OpenElement(31, "th");
        builder.AddAttribute(32, "class", "pos-col-qty");
        builder.AddContent(33, QuantityCaption);
        builder.CloseElement();
        if (ShowRate)
        {
            builder.OpenElement(34, "th");
            builder.AddAttribute(35, "class", "pos-col-rate");
            builder.AddContent(36, RateCaption);
            builder.CloseElement();
        }

        if (ShowDiscount)
        {
            builder.AddMarkupContent(37, "<th class=\"pos-col-pct\">Disc %</th>");
        }

        if (ShowGst)
        {
            builder.AddMarkupContent(38, "<th class=\"pos-col-pct\">GST %</th>");
        }

        if (ShowRate)
        {
            builder.AddMarkupContent(39, "<th class=\"pos-col-amount text-end\">Amount</th>");
        }

        // The empty header above the move, remove and add buttons is drawn only for editable rows,
        // which are the only rows that have an actions cell.
        if (!ReadOnly)
        {
            builder.AddMarkupContent(40, "<th class=\"doc-lines-actions pos-col-actions\"></th>");
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "tbody");
        // This is the 1-based row number that is shown. number - 1 is the row's index in Lines,
        // which the move-button checks use.
        var number = 0;
        foreach (var line in Lines)
        {
            number++;
            var product = ProductOf(line.ProductId);

            builder.OpenElement(43, "tr");
            // Keying each row by its line object makes Blazor move the existing row and its
            // editors when lines are reordered or removed, instead of reusing rows by position.
            builder.SetKey(line);
            builder.OpenElement(44, "td");
            builder.AddAttribute(45, "class", "doc-lines-no");
            builder.AddContent(46, number);
            builder.CloseElement();

            if (ReadOnly)
            {
                builder.OpenElement(47, "td");
                // Falls back to the stored description when the line has no product (id 0) or its
                // product is not in Products.
                builder.AddContent(48, product?.Display ?? line.Description);
                builder.CloseElement();

                if (ShowStock)
                {
                    builder.OpenElement(49, "td");
                    builder.AddAttribute(50, "class", "text-end");
                    builder.AddContent(51, StockText(line, product));
                    builder.CloseElement();
                }

                if (ShowBatch)
                {
                    builder.OpenElement(52, "td");
                    builder.AddContent(53, line.BatchNo);
                    builder.CloseElement();
                    builder.OpenElement(54, "td");
                    // A missing expiry date prints nothing; a set one prints as day/month/year.
                    builder.AddContent(55, line.ExpiryDate?.ToString("dd/MM/yyyy"));
                    builder.CloseElement();
                }

                builder.OpenElement(56, "td");
                builder.AddAttribute(57, "class", "text-end");
                builder.AddContent(58, StockLedger.Qty(line.Quantity));
                builder.AddContent(59, " ");
                builder.AddContent(60, product?.Unit);
                builder.CloseElement();

                if (ShowRate)
                {
                    builder.OpenElement(61, "td");
                    builder.AddAttribute(62, "class", "text-end");
                    builder.AddContent(63, line.Rate.ToString("N2"));
                    builder.CloseElement();
                }

                if (ShowDiscount)
                {
                    builder.OpenElement(64, "td");
                    builder.AddAttribute(65, "class", "text-end");
                    builder.AddContent(66, line.DiscountPercent.ToString("0.##"));
                    builder.CloseElement();
                }

                if (ShowGst)
                {
                    builder.OpenElement(67, "td");
                    builder.AddAttribute(68, "class", "text-end");
                    builder.AddContent(69, line.GstPercent.ToString("0.##"));
                    builder.CloseElement();
                }

                if (ShowRate)
                {
                    builder.OpenElement(70, "td");
                    builder.AddAttribute(71, "class", "text-end");
                    builder.AddContent(72, line.Amount.ToString("N2"));
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(73, "td");
                builder.OpenComponent<DxComboBox<Product, int>>(74);
                // The combo box is bound by product id. Choosing a product goes to ProductPicked
                // rather than straight into the line, so the product's prices and defaults are
                // copied in.
                builder.AddComponentParameter(75, "Data", ChoicesFor(line));
                builder.AddComponentParameter(76, "TextFieldName", "Display");
                builder.AddComponentParameter(77, "ValueFieldName", "Id");
                builder.AddComponentParameter(78, "Value", line.ProductId);
                builder.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<int>(this, id => ProductPicked(line, id)));
                builder.AddComponentParameter(80, "NullText", "Type or scan the code");
                builder.AddComponentParameter(81, "CssClass", "pos-line-product");
                builder.AddComponentParameter(82, "FilteringMode", DataGridFilteringMode.Contains);
                builder.AddComponentParameter(83, "ValidationEnabled", (bool?)false);
                builder.CloseComponent();
                builder.CloseElement();

                if (ShowStock)
                {
                    builder.OpenElement(84, "td");
                    // StockClass can return null, which leaves only the base classes. The title
                    // shows the on-hand and reserved breakdown on hover.
                    builder.AddAttribute(85, "class", "text-end pos-col-stock " + StockClass(line, product));
                    builder.AddAttribute(86, "title", StockTitle(product));
                    builder.AddContent(87, StockText(line, product));
                    builder.CloseElement();
                }

                if (ShowBatch)
                {
                    builder.OpenElement(88, "td");
                    builder.OpenComponent<DxTextBox>(89);
                    builder.AddComponentParameter(90, "NullText", "Batch");
                    builder.AddComponentParameter(91, "CssClass", "pos-line-batch");
                    builder.AddComponentParameter(92, "ValidationEnabled", (bool?)false);
                    builder.AddComponentParameter(93, "Text", line.BatchNo);
                    builder.AddComponentParameter(94, "TextChanged", EventCallback.Factory.Create<string>(this, value =>
                    {
                        line.BatchNo = value;
                        return NotifyChanged();
                    }));
                    // The expression lambdas tell each editor which field of the line it edits.
                    // Validation is turned off on every editor here.
                    builder.AddComponentParameter(95, "TextExpression", (Expression<Func<string>>)(() => line.BatchNo));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(97, "td");
                    builder.OpenComponent<AppDateEdit<DateTime?>>(98);
                    builder.AddComponentParameter(99, "ValidationEnabled", (bool?)false);
                    // The expiry editor is enabled only for a perishable product. With no product
                    // it is disabled and shows "-".
                    builder.AddComponentParameter(100, "Enabled", product?.IsPerishable ?? false);
                    builder.AddComponentParameter(101, "NullText", product?.IsPerishable == true ? "Expiry" : "-");
                    builder.AddComponentParameter(102, "CssClass", "pos-line-expiry");
                    builder.AddComponentParameter(103, "Date", line.ExpiryDate);
                    builder.AddComponentParameter(104, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
                    {
                        line.ExpiryDate = value;
                        return NotifyChanged();
                    }));
                    builder.AddComponentParameter(105, "DateExpression", (Expression<Func<DateTime?>>)(() => line.ExpiryDate));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.OpenElement(106, "td");
                builder.OpenComponent<DxSpinEdit<decimal>>(107);
                builder.AddComponentParameter(108, "ShowSpinButtons", false);
                builder.AddComponentParameter(109, "Value", line.Quantity);
                // A quantity change goes through Set, so the amount is recalculated before the
                // host hears of it. The lower bound is 0, or -9999999 when Signed allows negative
                // quantities.
                builder.AddComponentParameter(110, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Set(line, () => line.Quantity = value)));
                builder.AddComponentParameter(111, "ValueExpression", (Expression<Func<decimal>>)(() => line.Quantity));
                builder.AddComponentParameter(112, "MinValue", Signed ? -9999999m : 0m);
                builder.AddComponentParameter(113, "MaxValue", 9999999m);
                builder.AddComponentParameter(114, "DisplayFormat", "0.###");
                builder.AddComponentParameter(115, "CssClass", "amount-field pos-line-qty");
                builder.AddComponentParameter(116, "ValidationEnabled", (bool?)false);
                builder.CloseComponent();
                builder.CloseElement();

                if (ShowRate)
                {
                    builder.OpenElement(117, "td");
                    builder.OpenComponent<DxSpinEdit<decimal>>(118);
                    builder.AddComponentParameter(119, "ShowSpinButtons", false);
                    builder.AddComponentParameter(120, "Value", line.Rate);
                    // A rate edit also recalculates the line's totals. The rate is kept between 0
                    // and 9999999999999.
                    builder.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Set(line, () => line.Rate = value)));
                    builder.AddComponentParameter(122, "ValueExpression", (Expression<Func<decimal>>)(() => line.Rate));
                    builder.AddComponentParameter(123, "MinValue", 0m);
                    builder.AddComponentParameter(124, "MaxValue", 9999999999999m);
                    builder.AddComponentParameter(125, "DisplayFormat", "N2");
                    builder.AddComponentParameter(126, "CssClass", "amount-field pos-line-rate");
                    builder.AddComponentParameter(127, "ValidationEnabled", (bool?)false);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                if (ShowDiscount)
                {
                    builder.OpenElement(128, "td");
                    builder.OpenComponent<DxSpinEdit<decimal>>(129);
                    builder.AddComponentParameter(130, "ShowSpinButtons", false);
                    builder.AddComponentParameter(131, "Value", line.DiscountPercent);
                    // Discount and GST are percentages, so their editors are held between 0 and
                    // 100. Both recalculate the line through Set.
                    builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Set(line, () => line.DiscountPercent = value)));
                    builder.AddComponentParameter(133, "ValueExpression", (Expression<Func<decimal>>)(() => line.DiscountPercent));
                    builder.AddComponentParameter(134, "MinValue", 0m);
                    builder.AddComponentParameter(135, "MaxValue", 100m);
                    builder.AddComponentParameter(136, "DisplayFormat", "0.##");
                    builder.AddComponentParameter(137, "CssClass", "amount-field pos-line-discount");
                    builder.AddComponentParameter(138, "ValidationEnabled", (bool?)false);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                if (ShowGst)
                {
                    builder.OpenElement(139, "td");
                    builder.OpenComponent<DxSpinEdit<decimal>>(140);
                    builder.AddComponentParameter(141, "ShowSpinButtons", false);
                    builder.AddComponentParameter(142, "Value", line.GstPercent);
                    builder.AddComponentParameter(143, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Set(line, () => line.GstPercent = value)));
                    builder.AddComponentParameter(144, "ValueExpression", (Expression<Func<decimal>>)(() => line.GstPercent));
                    builder.AddComponentParameter(145, "MinValue", 0m);
                    builder.AddComponentParameter(146, "MaxValue", 100m);
                    builder.AddComponentParameter(147, "DisplayFormat", "0.##");
                    builder.AddComponentParameter(148, "CssClass", "amount-field pos-line-gst");
                    builder.AddComponentParameter(149, "ValidationEnabled", (bool?)false);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                if (ShowRate)
                {
                    builder.OpenElement(150, "td");
                    builder.AddAttribute(151, "class", "text-end pos-col-amount");
                    // The amount is not editable. It shows what PosTotals.Recalculate last stored
                    // on the line.
                    builder.AddContent(152, line.Amount.ToString("N2"));
                    builder.CloseElement();
                }

                builder.OpenElement(153, "td");
                builder.AddAttribute(154, "class", "doc-lines-actions pos-col-actions text-nowrap");
                if (ShowMove)
                {
                    builder.OpenComponent<RowMoveButtons>(155);
                    builder.AddComponentParameter(156, "Move", EventCallback.Factory.Create<int>(this, by => Move(line, by)));
                    // number - 1 is this row's index. Up is off for the first row and for the
                    // waiting row. Down is off for the last row, for the waiting row, and for the
                    // row just above it. For example, with KeepEmptyRow and lines [A, B, blank], B
                    // (number 2) cannot move down because index 2 is the waiting row.
                    builder.AddComponentParameter(157, "CanMoveUp", number > 1 && !IsWaitingRow(number - 1));
                    builder.AddComponentParameter(158, "CanMoveDown", number < Lines.Count && !IsWaitingRow(number - 1) && !IsWaitingRow(number));
                    builder.CloseComponent();
                }

                builder.OpenComponent<RowRemoveButton>(159);
                builder.AddComponentParameter(160, "CssClass", "doc-line-remove");
                builder.AddComponentParameter(161, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(line)));
                builder.AddComponentParameter(162, "Title", "Remove the line (Ctrl+Delete)");
                builder.CloseComponent();

                // With RowAdd, only the last row's actions cell carries the add button.
                if (RowAdd && number == Lines.Count)
                {
                    builder.OpenComponent<AddRowButton>(163);
                    builder.AddComponentParameter(164, "Text", "");
                    builder.AddComponentParameter(165, "CssClass", "add-line-btn pos-row-add");
                    builder.AddComponentParameter(166, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
                    builder.AddComponentParameter(167, "Title", "Add line (Ctrl+L)");
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // These close the tbody, the table and the scroll wrapper, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The bottom button is drawn when RowAdd is off, and also when there are no rows to carry
        // the in-row button. With RowAdd and an empty list, the user can still add a line.
        if (!ReadOnly && (!RowAdd || Lines.Count == 0))
        {
            builder.OpenComponent<AddRowButton>(168);
            builder.AddComponentParameter(169, "Text", "Add line");
            builder.AddComponentParameter(170, "CssClass", "add-line-btn");
            builder.AddComponentParameter(171, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
            builder.AddComponentParameter(172, "Title", "Add line (Ctrl+L)");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    // ---------------------------------------------------------------
    // init
    // ---------------------------------------------------------------
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script is bound once per editor. Whether initScan runs is decided by ShowScan at
        // that moment; turning ShowScan on later does not bind the scan hook.
        if (!keyboardBound && !ReadOnly)
        {
            keyboardBound = true;
            await JS.InvokeVoidAsync("documentLines.init", rootId);
            if (ShowScan)
            {
                self = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("documentLines.initScan", rootId, self);
            }
        }

        // Focusing happens after the render because the row added by AddLine has only now been
        // drawn.
        if (shouldFocusNewRow)
        {
            shouldFocusNewRow = false;
            await JS.InvokeVoidAsync("documentLines.focusLastRow", rootId);
        }
    }

    // ---------------------------------------------------------------
    // helpers
    // ---------------------------------------------------------------
    private Product ProductOf(int id)
        => id == 0 ? null : Products.FirstOrDefault(p => p.Id == id);

    /// <summary>The products a row can be changed to - every active one, and
    /// always its own, so keying the code of a discontinued item still shows
    /// its name rather than a blank row.</summary>
    private IEnumerable<Product> ChoicesFor(TLine line)
        => Products.Where(p => p.IsActive || p.Id == line.ProductId);

    /// <summary>
    /// Gives 0 when no stock figures were passed in or the product has no entry. Either way, a line
    /// with a quantity of 1 that takes stock is drawn in red.
    /// </summary>
    private decimal AvailableOf(int productId)
        => Stock is not null && Stock.TryGetValue(productId, out var figure) ? figure.Available : 0;

    /// <summary>
    /// With no product this gives an empty cell. Otherwise it shows the available figure followed
    /// by the product's unit.
    /// </summary>
    private string StockText(TLine line, Product product)
        => product is null ? string.Empty : StockLedger.Qty(AvailableOf(product.Id)) + " " + product.Unit;

    /// <summary>Red once the line asks for more than is available where the
    /// lines take stock; amber once the product is down to its re-order level.</summary>
    private string StockClass(TLine line, Product product)
    {
        if (product is null)
        {
            return null;
        }

        var available = AvailableOf(product.Id);
        // The over-request check comes first, so red wins over amber. For example, with 5
        // available and re-order level 10: a quantity of 8 is red when TakesStock is on and amber
        // when it is off. A re-order level of 0 turns amber off.
        if (TakesStock && line.Quantity > available)
        {
            return "text-danger fw-semibold";
        }

        return product.ReorderLevel > 0 && available <= product.ReorderLevel
            ? "text-warning"
            : null;
    }

    /// <summary>The breakdown behind the 'Available' figure: what is on hand
    /// against what sales orders have reserved, and any clearance discount
    /// running on the product.</summary>
    private string StockTitle(Product product)
    {
        // With no product there is no title. A product with no stock entry gets the "Nothing in
        // stock" text instead of a breakdown.
        if (product is null || Stock is null || !Stock.TryGetValue(product.Id, out var figure))
        {
            return product is null ? null : "Nothing in stock at this location";
        }

        // The clearance part is added only when the product has a clearance discount and the lines
        // are not priced at cost, which matches the discount ProductPicked applies.
        return "On hand " + StockLedger.Qty(figure.OnHand)
            + ", reserved by sales orders " + StockLedger.Qty(figure.Reserved)
            + (product.ClearanceDiscountPercent > 0 && !AtCost
                ? $" - on clearance at {product.ClearanceDiscountPercent:0.##}%"
                : string.Empty);
    }

    /// <summary>
    /// The new id is stored even when no product matches it. In that case the line keeps its
    /// previous rate, discount and GST, but it is still recalculated and reported.
    /// </summary>
    private async Task ProductPicked(TLine line, int productId)
    {
        scanMessage = null;
        line.ProductId = productId;
        var product = ProductOf(productId);
        if (product is not null)
        {
            line.Description = product.Name;
            // At cost, the line takes the cost price and no clearance discount. Otherwise it takes
            // the sale price and any clearance discount on the product. Without a GST column (a stock
            // adjustment, valued at cost alone) the line charges none.
            line.Rate = AtCost ? product.CostPrice : product.SalePrice;
            line.GstPercent = ShowGst ? product.GstPercent : 0;
            line.DiscountPercent = AtCost ? 0 : product.ClearanceDiscountPercent;
            line.BinId = product.BinId;

            // A fresh row has a quantity of 0, so picking a product starts it at 1 and it gets an
            // amount right away. A quantity that was already entered is kept.
            if (line.Quantity == 0)
            {
                line.Quantity = 1;
            }

            if (ShowBatch)
            {
                // With a shelf life of 30 days, the expiry becomes Today plus 30 days. A product
                // that is not perishable, or has no shelf life, clears the expiry.
                line.ExpiryDate = product.IsPerishable && product.ShelfLifeDays > 0
                    ? Today.AddDays(product.ShelfLifeDays)
                    : null;
            }
        }

        // Totals are recalculated after every field is copied in, so the amount uses the new rate,
        // discount and GST. When the picked row was the trailing blank, EnsureEmptyRow then adds a
        // new blank.
        PosTotals.Recalculate(line, TaxInclusive);
        EnsureEmptyRow();
        await Changed.InvokeAsync();
    }

    /// <summary>Keeps an empty row at the end of the lines for the next
    /// product.</summary>
    private void EnsureEmptyRow()
    {
        // Adds at most one row per call, and only when the list is empty or its last row already
        // has a product. For example, [A, blank] is left alone, while [A, B] and [] each get a
        // blank appended.
        if (!KeepEmptyRow || ReadOnly)
        {
            return;
        }

        if (Lines.Count == 0 || Lines[^1].ProductId != 0)
        {
            Lines.Add(new TLine());
        }
    }

    /// <summary>A scan looks the code up and adds the matching line at once, or
    /// says why it did not.</summary>
    [JSInvokable]
    public async Task Scan(string code)
    {
        // The box is emptied before the lookup, so a code is never scanned twice. PosScan.Apply
        // makes any change to Lines itself.
        scanText = string.Empty;

        var outcome = PosScan.Apply(Lines, Products, code, AtCost, TaxInclusive);
        if (outcome.Product is null && outcome.Message is null)
        {
            // A method called from script is not a Blazor event handler, so nothing re-renders on
            // its own. Both return paths call StateHasChanged for that reason.
            StateHasChanged();
            return;
        }

        scanMessage = outcome.Message;
        // No product means the message is drawn in red. A matched product shows its message in
        // green, keeps a blank row at the end and notifies the host.
        scanFailed = outcome.Product is null;
        if (outcome.Product is not null)
        {
            EnsureEmptyRow();
            await Changed.InvokeAsync();
        }

        StateHasChanged();
    }

    /// <summary>
    /// Only the last index can be the waiting row, and only with KeepEmptyRow and no product on it.
    /// On an empty list, Count - 1 is -1, and the index &gt;= 0 check stops before Lines[-1] is
    /// read.
    /// </summary>
    private bool IsWaitingRow(int index)
        => KeepEmptyRow && index == Lines.Count - 1 && index >= 0 && Lines[index].ProductId == 0;

    /// <summary>Moves a line up or down - the empty row kept at the end is
    /// never part of the swap, in either direction.</summary>
    private async Task Move(TLine line, int by)
    {
        // For example, index 2 with by -1 gives a target of 1. The line is removed and then
        // inserted at 1, which swaps it with the line above.
        var index = Lines.IndexOf(line);
        var to = index + by;

        // A line that is no longer in the list, a target outside the list, or the waiting row at
        // either end stops the move without any change.
        if (index < 0 || to < 0 || to >= Lines.Count || IsWaitingRow(index) || IsWaitingRow(to))
        {
            return;
        }

        scanMessage = null;
        Lines.RemoveAt(index);
        Lines.Insert(to, line);
        await Changed.InvokeAsync();
        // Unlike init, this call passes a CSS selector ("#" plus the root id) and the line's new
        // index, so focus follows the moved line.
        await JS.InvokeVoidAsync("documentLines.focusRowAt", "#" + rootId, to);
    }

    /// <summary>
    /// Releases the reference the script holds for Scan. It is null when scanning was never bound,
    /// and then nothing happens.
    /// </summary>
    public void Dispose() => self?.Dispose();

    /// <summary>Applies a change to a line and recalculates that line's totals
    /// at once.</summary>
    private async Task Set(TLine line, Action change)
    {
        // The change is applied, the line is recalculated, and only then is the host notified, so
        // the host never sees an edited value with an out-of-date amount.
        scanMessage = null;
        change();
        PosTotals.Recalculate(line, TaxInclusive);
        await Changed.InvokeAsync();
    }

    /// <summary>The batch and the expiry change no totals, so editing them only
    /// notifies the host.</summary>
    private Task NotifyChanged() => Changed.InvokeAsync();

    /// <summary>Adds a line and focuses it once it is rendered.</summary>
    private async Task AddLine()
    {
        // The blank line is appended even when a trailing blank row is already kept.
        scanMessage = null;
        Lines.Add(new TLine());
        // The flag is read in OnAfterRenderAsync, which focuses the new last row once it has been
        // drawn.
        shouldFocusNewRow = true;
        await Changed.InvokeAsync();
    }

    private async Task Remove(TLine line)
    {
        scanMessage = null;
        Lines.Remove(line);
        // If the removed line was the last line or the trailing blank, EnsureEmptyRow puts a blank
        // row back when KeepEmptyRow is set.
        EnsureEmptyRow();
        await Changed.InvokeAsync();
    }
}
