/*
 * Lists the products for the chosen branch or location with on-hand, reserved and available
 * quantities, flags low stock, and totals the stock value at cost. LoadDataAsync reads ledger
 * figures for the current location filter, sums them per product across the locations that pass
 * InFilter, and joins them onto the product list to build rows. Rendering reads only those rows
 * through Visible, so the in-stock checkbox re-filters without touching the database. The refresh
 * button calls the base page's LoadAsync, and a change of location goes to the base page's
 * LocationChangedAsync.
 */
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
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>On-hand stock per product at the chosen location.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/stock-status")]
[StockStatus.NoPrerenderModeAttribute]
public class StockStatus : PosViewPage
{
    /// <summary>
    /// Only the toolbar checkbox sets this, and Visible reads it; LoadDataAsync leaves it as it is,
    /// so the choice survives a reload.
    /// </summary>
    private bool onlyInStock;

    /// <summary>
    /// One grid line per product, holding the summed ledger quantities; the other figures are
    /// derived from these two.
    /// </summary>
    public sealed record Row(PointOfSale.Models.Product Product, decimal OnHand, decimal Reserved)
    {
        /// <summary>
        /// Can go negative when more is reserved than is on hand, e.g. 3 on hand and 5 reserved
        /// gives -2.
        /// </summary>
        public decimal Available => OnHand - Reserved;
        /// <summary>
        /// Uses OnHand rather than Available, so reserved stock still counts toward value; a
        /// negative on-hand gives a negative value.
        /// </summary>
        public decimal Value => OnHand * Product.CostPrice;
        /// <summary>
        /// A reorder level of zero or less switches the flag off. With level 5, 8 on hand and 4
        /// reserved, Available is 4 and 4 &lt;= 5, so the row is low.
        /// </summary>
        public bool Low => Product.ReorderLevel > 0 && Available <= Product.ReorderLevel;
    }

    /// <summary>
    /// Replaced as a whole on each load; empty until the first load finishes.
    /// </summary>
    private List<Row> rows = [];

    protected override bool OffersBranches => true;
    private int lowCount => Visible.Count(r => r.Low);

    /// <summary>
    /// Keeps negative on-hand rows as well as positive ones. With the filter on, each read builds a
    /// new list, and one render reads it several times.
    /// </summary>
    private IReadOnlyList<Row> Visible => onlyInStock
        ? rows.Where(r => r.OnHand != 0).ToList()
        : rows;

    protected override async Task LoadDataAsync(PointOfSaleDbContext context)
    {
        // Per-location figures collapse into one pair per product, e.g. 3 on hand at one branch
        // and 2 at another give 5.
        var figures = (await StockLedger.FiguresAsync(context, LocationFilter))
            .Where(f => InFilter(f.LocationId))
            .GroupBy(f => f.ProductId)
            .ToDictionary(g => g.Key, g => (OnHand: g.Sum(f => f.OnHand), Reserved: g.Sum(f => f.Reserved)));

        // Brand and Category are loaded so that the search text and grid columns can show their
        // names. A product missing from figures gets the default pair (0, 0) from
        // GetValueOrDefault. An inactive product qualifies through ContainsKey, so any ledger
        // figure for it counts, even one whose sums come to zero.
        var products = await context.Products
            .AsNoTracking()
            .Include(p => p.Brand)
            .Include(p => p.Category)
            .OrderBy(p => p.Code)
            .ToListAsync();

        // Every ACTIVE product appears (zero rows included - the whole point of
        // stock status is to SEE what is not stocked); an inactive product shows
        // only when it carries stock.
        rows = products
            .Where(p => p.IsActive || figures.ContainsKey(p.Id))
            .Select(p => new Row(
                p,
                figures.GetValueOrDefault(p.Id).OnHand,
                figures.GetValueOrDefault(p.Id).Reserved))
            .ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the page is not enabled, only the not-found content is rendered.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Stock Status")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Stock Status");
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "p-3");
        builder.AddAttribute(7, "id", "stockStatus");

        // The region gives BuildToolbar its own sequence-number space, so its numbers can start
        // again at 0.
        builder.OpenRegion(8);
        BuildToolbar(builder);
        builder.CloseRegion();

        // Exactly one of three bodies is shown: a table skeleton while loading, the empty state,
        // or the grid.
        if (Loading)
        {
            builder.OpenComponent<Skeleton>(9);
            builder.AddComponentParameter(10, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(11, "Count", 1);
            builder.CloseComponent();
        }
        else if (Visible.Count == 0)
        {
            // Also shown when products exist but the in-stock filter hides them all.
            builder.OpenComponent<EmptyState>(12);
            builder.AddComponentParameter(13, "Text", "Nothing in stock yet - bring it in through Stock Inward, or type the opening stock under Stock Adjustments.");
            builder.AddComponentParameter(14, "Id", "stockStatusEmpty");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<StandardGrid<Row>>(15);
            builder.AddComponentParameter(16, "Items", Visible);
            // Refresh goes back through the base page's LoadAsync rather than calling
            // LoadDataAsync directly.
            builder.AddComponentParameter(17, "OnRefresh", EventCallback.Factory.Create(this, () => LoadAsync()));
            builder.AddComponentParameter(18, "CssClass", "pos-stock-grid");
            builder.AddComponentParameter(19, "FocusedRowEnabled", false);
            // A null brand or category adds empty text to the interpolated string, so the search
            // still works for those products.
            builder.AddComponentParameter(20, "SearchText", (Func<Row, string>)(r =>
                $"{r.Product.Code} {r.Product.Name} {r.Product.Brand?.Name} {r.Product.Category?.Name} {r.Product.BinId}"));
            // The column set is static and depends on no instance state, so a method group is
            // passed as the fragment.
            builder.AddAttribute(21, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-end gap-3 flex-wrap mb-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "min-width: 280px;");
        builder.AddMarkupContent(4, "<label class=\"form-label mb-1 small\" for=\"stockStatusLocationInput\">Branch / location</label>");
        // The clear button is hidden so the combo always holds a location id; a selection is
        // handed to LocationChangedAsync.
        builder.OpenComponent<DxComboBox<PosViewPage.LocationChoice, int>>(5);
        builder.AddComponentParameter(6, "Data", LocationChoices);
        builder.AddComponentParameter(7, "TextFieldName", "Display");
        builder.AddComponentParameter(8, "ValueFieldName", "Id");
        builder.AddComponentParameter(9, "Value", LocationId);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, id => LocationChangedAsync(id)));
        builder.AddComponentParameter(11, "InputId", "stockStatusLocationInput");
        builder.AddComponentParameter(12, "ShowValidationIcon", (bool?)false);
        builder.AddComponentParameter(13, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(14, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<DxCheckBox<bool>>(15);
        builder.AddComponentParameter(16, "Checked", onlyInStock);
        // The callback is created on this component, so it re-renders after the flag is set and
        // Visible and the totals follow.
        builder.AddComponentParameter(17, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => onlyInStock = on));
        builder.AddComponentParameter(18, "LabelPosition", LabelPosition.Left);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Only products in stock")));
        builder.CloseComponent();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "ms-auto d-flex gap-4 small");
        builder.AddAttribute(22, "id", "stockStatusTotals");

        // All three totals are computed from Visible, so they match what the grid shows under the
        // current filter.
        builder.OpenElement(23, "span");
        builder.AddContent(24, "Products: ");
        builder.OpenElement(25, "strong");
        builder.AddContent(26, Visible.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "span");
        builder.AddContent(28, "Low: ");
        builder.OpenElement(29, "strong");
        // A null value leaves the class attribute out, so the count turns red only when something
        // is low.
        builder.AddAttribute(30, "class", lowCount > 0 ? "text-danger" : null);
        builder.AddContent(31, lowCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "span");
        builder.AddContent(33, "Stock value at cost: ");
        builder.OpenElement(34, "strong");
        // N2 gives two decimals with culture-specific grouping.
        builder.AddContent(35, Visible.Sum(r => r.Value).ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildColumns(RenderTreeBuilder columns)
    {
        // The visible indexes fix the column order; the index is not used as the sequence number.
        AddDataColumn(columns, 0, "Product.Code", "Code", width: "120px");
        AddDataColumn(columns, 1, "Product.Name", "Product", minWidth: 200);
        AddDataColumn(columns, 2, "Product.Brand.Name", "Brand", width: "120px");
        AddDataColumn(columns, 3, "Product.Category.Name", "Category", width: "120px");
        AddDataColumn(columns, 4, "Product.BinId", "Bin", width: "80px");
        AddDataColumn(columns, 5, "OnHand", "On hand", width: "100px", quantity: true);
        // No caption is passed, so the grid's own default for the field applies.
        AddDataColumn(columns, 6, "Reserved", null, width: "95px", quantity: true);
        AddDataColumn(columns, 7, "Available", null, width: "100px", quantity: true);
        AddDataColumn(columns, 8, "Product.Unit", "Unit", width: "70px");
        AddDataColumn(columns, 9, "Product.ReorderLevel", "Reorder at", width: "100px", quantity: true);

        // Value is formatted by AmountColumn rather than the quantity format used for the other
        // numbers.
        columns.OpenComponent<AmountColumn>(20);
        columns.AddComponentParameter(21, "VisibleIndex", 10);
        columns.AddComponentParameter(22, "FieldName", "Value");
        columns.AddComponentParameter(23, "Caption", "Value at cost");
        columns.AddComponentParameter(24, "Width", "125px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(25);
        columns.AddComponentParameter(26, "VisibleIndex", 11);
        columns.AddComponentParameter(27, "Caption", "Flags");
        columns.AddComponentParameter(28, "Width", "210px");
        columns.AddComponentParameter(29, "AllowSort", (bool?)false);
        // DataItem is the Row the grid received through Items, so the cast always matches.
        columns.AddAttribute(30, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => badges => BuildFlags(badges, (Row)cell.DataItem)));
        columns.CloseComponent();
    }

    private static void AddDataColumn(RenderTreeBuilder columns, int visibleIndex, string fieldName, string? caption,
        string? width = null, int? minWidth = null, bool quantity = false)
    {
        columns.OpenComponent<DxGridDataColumn>(0);
        columns.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        columns.AddComponentParameter(2, "FieldName", fieldName);
        if (caption != null)
            columns.AddComponentParameter(3, "Caption", caption);
        if (width != null)
            columns.AddComponentParameter(4, "Width", width);
        if (minWidth != null)
            columns.AddComponentParameter(5, "MinWidth", minWidth.Value);
        if (quantity)
        {
            // Shows up to three decimals and drops trailing zeros, e.g. 2.500 shows as 2.5 and 3
            // as 3.
            columns.AddComponentParameter(6, "DisplayFormat", "0.###");
            columns.AddComponentParameter(7, "TextAlignment", GridTextAlignment.Right);
        }
        columns.CloseComponent();
    }

    private static void BuildFlags(RenderTreeBuilder badges, Row row)
    {
        // The badges are independent and any mix can appear. Each has its own sequence numbers, so
        // diffing stays stable when some are missing.
        if (row.Low)
        {
            badges.OpenComponent<StatusBadge>(0);
            badges.AddComponentParameter(1, "Tone", BadgeTone.Warn);
            badges.AddComponentParameter(2, "Text", "Low");
            badges.CloseComponent();
        }
        if (row.Product.ClearanceDiscountPercent > 0)
        {
            badges.OpenComponent<StatusBadge>(3);
            badges.AddComponentParameter(4, "Tone", BadgeTone.Info);
            // 0.## trims trailing zeros, e.g. 12.50 shows as "Clearance 12.5%".
            badges.AddComponentParameter(5, "Text", $"Clearance {row.Product.ClearanceDiscountPercent:0.##}%");
            badges.CloseComponent();
        }
        if (row.Product.IsPerishable)
        {
            badges.OpenComponent<StatusBadge>(6);
            badges.AddComponentParameter(7, "Tone", BadgeTone.Muted);
            badges.AddComponentParameter(8, "Text", "Perishable");
            badges.CloseComponent();
        }
    }

    /// <summary>
    /// Applied to StockStatus itself, so the page takes its render mode from
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
