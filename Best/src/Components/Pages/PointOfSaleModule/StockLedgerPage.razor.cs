/*
 * Shows a stock ledger: the stock movements for an optional product and location within a date
 * range, with In and Out totals. When a single product is chosen it also shows an opening figure,
 * a running balance and a closing figure. BuildRenderTree draws the filter bar and the totals,
 * then a skeleton, an empty state or a grid whose columns come from BuildColumns. The product,
 * From and To editors store their new value in a field and then call the inherited LoadAsync.
 * LoadDataAsync queries the movements and rebuilds products, opening and rows, which the next
 * render reads.
 */
using System.Linq.Expressions;
using Best.Components.Pages.PointOfSaleModule;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/stock-ledger")]
[StockLedgerPage.RenderModeInteractiveNoPrerender]
public class StockLedgerPage : PosViewPage
{
    /// <summary>
    /// Zero means all products. Any non-zero value turns on the opening and closing figures and the
    /// Balance column.
    /// </summary>
    private int productId;
    /// <summary>
    /// Net quantity of the scoped movements dated before the start of the range. It stays zero
    /// while no product is selected.
    /// </summary>
    private decimal opening;
    private DateTime from, to;
    /// <summary>
    /// Loaded once and then kept across reloads. Only an empty list causes the query to run again.
    /// </summary>
    private List<Product> products = new();
    /// <summary>
    /// Built in date order with a running Balance, so the Balance of each row depends on every row
    /// before it.
    /// </summary>
    private List<Row> rows = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only NotFoundContent and skips the filters, totals and grid
        // entirely.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The sequence numbers are fixed literals, including those inside conditional blocks, so
        // the renderer can match elements between renders.
        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Stock Ledger")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Stock Ledger");
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "p-3");
        builder.AddAttribute(8, "id", "stockLedger");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "d-flex align-items-end gap-3 flex-wrap mb-2");
        builder.AddAttribute(11, "id", "stockLedgerFilterBar");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "style", "min-width: 320px;");
        builder.AddMarkupContent(14, "<label class=\"form-label mb-1 small\" for=\"stockLedgerProductInput\">Product</label>");
        builder.OpenComponent<DxComboBox<Product, int>>(15);
        builder.AddComponentParameter(16, "Data", products);
        builder.AddComponentParameter(17, "TextFieldName", "Display");
        builder.AddComponentParameter(18, "ValueFieldName", "Id");
        builder.AddComponentParameter(19, "Value", productId);
        // Stores the picked id and reloads. Clearing the combo box passes the int default of zero,
        // which means all products.
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, id => ProductChangedAsync(id)));
        builder.AddComponentParameter(21, "InputId", "stockLedgerProductInput");
        builder.AddComponentParameter(22, "NullText", "All products - type a code or name");
        builder.AddComponentParameter(23, "ShowValidationIcon", (bool?)false);
        builder.AddComponentParameter(24, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(25, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "style", "min-width: 240px;");
        builder.AddMarkupContent(28, "<label class=\"form-label mb-1 small\" for=\"stockLedgerLocationInput\">Location</label>");
        builder.OpenComponent<DxComboBox<PosViewPage.LocationChoice, int>>(29);
        builder.AddComponentParameter(30, "Data", LocationChoices);
        builder.AddComponentParameter(31, "TextFieldName", "Display");
        builder.AddComponentParameter(32, "ValueFieldName", "Id");
        builder.AddComponentParameter(33, "Value", LocationId);
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<int>(this, id => LocationChangedAsync(id)));
        builder.AddComponentParameter(35, "InputId", "stockLedgerLocationInput");
        builder.AddComponentParameter(36, "ShowValidationIcon", (bool?)false);
        builder.AddComponentParameter(37, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(38, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "style", "width: 150px;");
        builder.AddMarkupContent(41, "<label class=\"form-label mb-1 small\" for=\"stockLedgerFromInput\">From</label>");
        builder.OpenComponent<AppDateEdit<DateTime>>(42);
        builder.AddComponentParameter(43, "InputId", "stockLedgerFromInput");
        builder.AddComponentParameter(44, "ShowValidationIcon", (bool?)true);
        builder.AddComponentParameter(45, "Date", from);
        builder.AddComponentParameter(46, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async value =>
        {
            from = value;
            await LoadAsync();
        }));
        // Gives the date editor the bound field, which AppDateEdit can use to identify that field
        // for validation.
        builder.AddComponentParameter(47, "DateExpression", (Expression<Func<DateTime>>)(() => from));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "style", "width: 150px;");
        builder.AddMarkupContent(50, "<label class=\"form-label mb-1 small\" for=\"stockLedgerToInput\">To</label>");
        builder.OpenComponent<AppDateEdit<DateTime>>(51);
        builder.AddComponentParameter(52, "InputId", "stockLedgerToInput");
        builder.AddComponentParameter(53, "ShowValidationIcon", (bool?)true);
        // Stops the To picker from offering dates before From. LoadDataAsync also clamps an
        // earlier To.
        builder.AddComponentParameter(54, "MinDate", (DateTime?)from);
        builder.AddComponentParameter(55, "Date", to);
        builder.AddComponentParameter(56, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async value =>
        {
            to = value;
            await LoadAsync();
        }));
        builder.AddComponentParameter(57, "DateExpression", (Expression<Func<DateTime>>)(() => to));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "ms-auto d-flex gap-4 small");
        builder.AddAttribute(60, "id", "stockLedgerTotals");
        // Opening and Closing appear only for a single product. A sum of quantities across
        // different products is not shown as a balance.
        if (productId != 0)
        {
            builder.OpenElement(61, "span");
            builder.AddContent(62, "Opening: ");
            builder.OpenElement(63, "strong");
            builder.AddContent(64, StockLedger.Qty(opening));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(65, "span");
        builder.AddContent(66, "In: ");
        builder.OpenElement(67, "strong");
        // In and Out are sums over the loaded rows. For example, quantities +3, -2 and +1 give In
        // 4 and Out 2, because Out negates the negative sum.
        builder.AddContent(68, StockLedger.Qty(rows.Where(r => r.Quantity > 0m).Sum(r => r.Quantity)));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(69, "span");
        builder.AddContent(70, "Out: ");
        builder.OpenElement(71, "strong");
        builder.AddContent(72, StockLedger.Qty(-rows.Where(r => r.Quantity < 0m).Sum(r => r.Quantity)));
        builder.CloseElement();
        builder.CloseElement();
        if (productId != 0)
        {
            builder.OpenElement(73, "span");
            builder.AddContent(74, "Closing: ");
            builder.OpenElement(75, "strong");
            // With opening 5 and row quantities +3 and -2, Closing is 5 + 1 = 6. This matches the
            // Balance of the last row.
            builder.AddContent(76, StockLedger.Qty(opening + rows.Sum(r => r.Quantity)));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // Loading is checked first, so the empty state cannot flash while a query is still
        // running.
        if (Loading)
        {
            builder.OpenComponent<Skeleton>(77);
            builder.AddComponentParameter(78, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(79, "Count", 1);
            builder.CloseComponent();
        }
        else if (rows.Count == 0)
        {
            builder.OpenComponent<EmptyState>(80);
            builder.AddComponentParameter(81, "Text", "No stock moved in this period.");
            builder.AddComponentParameter(82, "Id", "stockLedgerEmpty");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<StandardGrid<Row>>(83);
            // The grid receives the same list instance, and a refresh from the grid reruns
            // LoadAsync.
            builder.AddComponentParameter(84, "Items", (IReadOnlyList<Row>)rows);
            builder.AddComponentParameter(85, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(86, "CssClass", "pos-ledger-grid");
            builder.AddComponentParameter(87, "FocusedRowEnabled", false);
            builder.AddComponentParameter(88, "SearchText",
                new Func<Row, string>(r => $"{r.Code} {r.Product} {r.Number} {r.Kind} {r.Party} {r.Location}"));
            builder.AddAttribute(89, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DateColumn>(0);
        columns.AddComponentParameter(1, "VisibleIndex", 0);
        columns.AddComponentParameter(2, "FieldName", "Date");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(3);
        columns.AddComponentParameter(4, "VisibleIndex", 1);
        columns.AddComponentParameter(5, "FieldName", "Number");
        columns.AddComponentParameter(6, "Caption", "Document");
        columns.AddComponentParameter(7, "Width", "110px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(8);
        columns.AddComponentParameter(9, "VisibleIndex", 2);
        columns.AddComponentParameter(10, "FieldName", "Kind");
        columns.AddComponentParameter(11, "Caption", "Movement");
        columns.AddComponentParameter(12, "Width", "130px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(13);
        columns.AddComponentParameter(14, "VisibleIndex", 3);
        columns.AddComponentParameter(15, "FieldName", "Code");
        columns.AddComponentParameter(16, "Width", "120px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(17);
        columns.AddComponentParameter(18, "VisibleIndex", 4);
        columns.AddComponentParameter(19, "FieldName", "Product");
        columns.AddComponentParameter(20, "MinWidth", 190);
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(21);
        columns.AddComponentParameter(22, "VisibleIndex", 5);
        columns.AddComponentParameter(23, "FieldName", "Location");
        columns.AddComponentParameter(24, "Width", "130px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(25);
        columns.AddComponentParameter(26, "VisibleIndex", 6);
        columns.AddComponentParameter(27, "FieldName", "Party");
        columns.AddComponentParameter(28, "MinWidth", 150);
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(29);
        columns.AddComponentParameter(30, "VisibleIndex", 7);
        columns.AddComponentParameter(31, "FieldName", "In");
        columns.AddComponentParameter(32, "Width", "90px");
        // The In column binds to Row.In, which is never negative. The third format section "#"
        // renders a zero as blank, so each row shows a figure only on the side it moved.
        columns.AddComponentParameter(33, "DisplayFormat", "0.###;;#");
        columns.AddComponentParameter(34, "TextAlignment", GridTextAlignment.Right);
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(35);
        columns.AddComponentParameter(36, "VisibleIndex", 8);
        columns.AddComponentParameter(37, "FieldName", "Out");
        columns.AddComponentParameter(38, "Width", "90px");
        columns.AddComponentParameter(39, "DisplayFormat", "0.###;;#");
        columns.AddComponentParameter(40, "TextAlignment", GridTextAlignment.Right);
        columns.CloseComponent();

        // The Balance column exists only when one product is selected. Without one the balances
        // still accumulate from zero, but the column is hidden.
        if (productId != 0)
        {
            columns.OpenComponent<DxGridDataColumn>(41);
            columns.AddComponentParameter(42, "VisibleIndex", 9);
            columns.AddComponentParameter(43, "FieldName", "Balance");
            columns.AddComponentParameter(44, "Width", "100px");
            columns.AddComponentParameter(45, "DisplayFormat", "0.###");
            columns.AddComponentParameter(46, "TextAlignment", GridTextAlignment.Right);
            // Sorting is disabled because each Balance was accumulated in date-then-id order. In
            // any other order the figures would not follow from one row to the next.
            columns.AddComponentParameter(47, "AllowSort", (bool?)false);
            columns.CloseComponent();
        }

        columns.OpenComponent<AmountColumn>(48);
        columns.AddComponentParameter(49, "VisibleIndex", 10);
        columns.AddComponentParameter(50, "FieldName", "UnitValue");
        columns.AddComponentParameter(51, "Caption", "Rate");
        columns.AddComponentParameter(52, "Width", "105px");
        columns.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Both dates are set before the base initialization is awaited, so nothing it runs sees
        // default DateTime values. The window covers Today minus 30 days through Today.
        to = Today;
        from = Today.AddDays(-30);
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Stores the product, then reloads. The Balance column and the Opening and Closing figures
    /// follow productId on the next render.
    /// </summary>
    private async Task ProductChangedAsync(int id) { productId = id; await LoadAsync(); }

    /// <summary>
    /// Rebuilds the ledger from the PointOfSaleDbContext that is passed in, and reads the current
    /// productId, LocationId, from and to.
    /// </summary>
    protected override async Task LoadDataAsync(PointOfSaleDbContext context)
    {
        if (products.Count == 0)
            products = await context.Products.AsNoTracking().OrderBy(p => p.Code).ToListAsync();
        // Only the date part is used. The upper bound is the midnight after to.Date, compared with <,
        // so a movement carrying a time of day on the last day stays inside the range.
        var start = from.Date;
        // If To is before From, the range collapses to the single From day. For example, from =
        // day 10 at 14:00 and to = day 12 give start = day 10 at midnight and end = day 13 at
        // midnight.
        var end = (to.Date < start ? start : to.Date).AddDays(1);

        // A LocationId of zero makes the condition true for every row, which selects all
        // locations.
        var scoped = context.StockMovements.AsNoTracking()
            .Where(m => LocationId == 0 || m.LocationId == LocationId);
        if (productId != 0) scoped = scoped.Where(m => m.ProductId == productId);

        // Uses the same location and product scope as the listed rows, with no lower date bound.
        // The nullable cast with ?? 0m yields zero when no earlier movement exists.
        opening = productId == 0 ? 0m
            : await scoped.Where(m => m.Date < start).SumAsync(m => (decimal?)m.Quantity) ?? 0m;

        // Ordering by Id after Date gives movements on the same date a fixed order. The running
        // balance depends on that order.
        var movements = await scoped
            .Where(m => m.Date >= start && m.Date < end)
            .OrderBy(m => m.Date).ThenBy(m => m.Id)
            .Select(m => new
            {
                m.Date, m.SourceNumber, m.Kind,
                Code = m.Product!.Code, Name = m.Product!.Name,
                Location = m.Location!.Name, m.Party, m.Quantity, m.UnitValue
            })
            .Take(5000) // bounded view - narrow the date range / product filter for detail
            .ToListAsync();

        // Captured and mutated inside the Select lambda. The single ToList enumeration adds each
        // quantity in order, so opening 5 followed by +3 and -2 gives balances 8 and 6.
        var balance = opening;
        rows = movements.Select(m => new Row(m.Date, m.SourceNumber, PosTotals.Label(m.Kind), m.Code,
            m.Name, m.Location, m.Party, m.Quantity, m.UnitValue, balance += m.Quantity)).ToList();
    }

    /// <summary>
    /// A single ledger line as the grid shows it. Kind holds the label from PosTotals.Label, not
    /// the stored movement kind.
    /// </summary>
    public sealed record Row(DateTime Date, string Number, string Kind, string Code, string Product,
        string Location, string Party, decimal Quantity, decimal UnitValue, decimal Balance)
    {
        /// <summary>
        /// Splits the signed Quantity across the In and Out columns. A zero quantity gives zero for
        /// both.
        /// </summary>
        public decimal In => Quantity > 0m ? Quantity : 0m;
        public decimal Out => Quantity < 0m ? -Quantity : 0m;
    }

    /// <summary>
    /// Supplies the render mode for the class attribute at the top through the
    /// RenderModeAttribute.Mode override.
    /// </summary>
    private sealed class RenderModeInteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
