/*
 * A Blazor page built in code that shows stock signals from StockInsights in four tabbed grids:
 * re-order, fast moving, non-moving (with clearance products) and expiring batches. LoadDataAsync
 * fills the insights and expiring fields for the chosen location. The Reorder, Fast, NonMoving and
 * OnClearance properties filter and sort those fields again on every read, and BuildRenderTree
 * reads them for the count badges, the tab headers and the grids. A clearance button calls
 * SetClearanceAsync, which saves through its own context, shows a toast and then reloads, so every
 * list is rebuilt from fresh data. A location change goes through LocationChangedAsync in the same
 * way.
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

/// <summary>
/// Stock movement: four lists - re-order, fast moving, non-moving and expiring batches. Beside
/// the on-hand figures each list carries the movement signals that decide what to do - days
/// of cover, sold over the last 30 days, bills that carried the product, and when it last
/// sold. The location filter narrows the lists to one location.
/// </summary>
/// <remarks>
/// The non-moving list puts a product on, or takes it off, a clearance discount
/// (<see cref="StockInsights.SetClearanceAsync"/>), and the expiring list links each batch
/// to a supplier return that sends it back.
/// </remarks>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/stock-movement")]
[StockMovementPage.InteractiveNoPrerenderAttribute]
public class StockMovementPage : PosViewPage
{
    /// <summary>
    /// Every product-based list is derived from this field. Reorder, Fast, NonMoving and
    /// OnClearance are properties that rebuild a new list from it on each access, so each count on
    /// the badges and tab headers runs its query again. It starts empty, so a render before the
    /// first load shows zero counts.
    /// </summary>
    List<ProductInsight> insights = [];
    /// <summary>
    /// The batches returned by StockInsights.ExpiringAsync for the 15-day window used in
    /// LoadDataAsync. The expiring badge, the tab header and the expiring grid read this list as it
    /// stands, with no extra sorting.
    /// </summary>
    List<ExpiringBatch> expiring = [];

    /// <summary>Toast notifications, to confirm a clearance discount went on or off a product.</summary>
    [Inject] IToastNotificationService Toasts { get; set; } = null!;

    /// <summary>Tab index on the lists: 0 = re-order, 1 = fast, 2 = non-moving, 3 = expiring.</summary>
    int tab;

    /// <summary>Re-order first: the lowest days of cover at the top, products without a cover figure last.</summary>
    IReadOnlyList<ProductInsight> Reorder => insights
        .Where(i => i.Reorder)
        .OrderBy(i => i.DaysOfCover < 0 ? decimal.MaxValue : i.DaysOfCover)
        .ThenBy(i => i.Available)
        .ToList();

    /// <summary>The fast sellers: most bills in the month first.</summary>
    IReadOnlyList<ProductInsight> Fast => insights
        .Where(i => i.Movement == MovementClass.Fast)
        .OrderByDescending(i => i.Bills30)
        .ThenByDescending(i => i.Sold30)
        .ToList();

    /// <summary>The longest on the rack first: the worst of the money that is not moving.</summary>
    IReadOnlyList<ProductInsight> NonMoving => insights
        .Where(i => i.Movement == MovementClass.NonMoving)
        .OrderByDescending(i => i.RackDays)
        .ToList();

    /// <summary>Clearance lines: moving stock the shop has marked down on purpose.</summary>
    IReadOnlyList<ProductInsight> OnClearance => insights
        .Where(i => i.OnClearance && i.Movement != MovementClass.NonMoving)
        .ToList();

    /// <summary>The rows of the non-moving tab: the non-moving products, then the others on clearance.</summary>
    IReadOnlyList<ProductInsight> NonMovingAndClearance => [.. NonMoving, .. OnClearance];

    /// <summary>
    /// The text the grids search for each product row. It covers code, name, brand, category and
    /// bin. A product with no brand or category gives null for that part, and string interpolation
    /// writes null as nothing, so only a blank gap is left.
    /// </summary>
    static string Search(ProductInsight i) =>
        $"{i.Product.Code} {i.Product.Name} {i.Product.Brand?.Name} {i.Product.Category?.Name} {i.Product.BinId}";

    /// <summary>Days of cover, readable: a period, "out of stock", or a dash when there is no figure.</summary>
    static string CoverText(ProductInsight i) => i.DaysOfCover < 0
        ? "-"
        : i.DaysOfCover <= 0
            ? "Out of stock"
            : $"{i.DaysOfCover:0.#} day(s)";

    /// <summary>A coloured tag for each movement class.</summary>
    static RenderFragment MovementBadge(ProductInsight i) => builder =>
    {
        // Products of the None class get no tag at all, so the Movement cell stays empty rather
        // than showing a neutral badge.
        if (i.Movement == MovementClass.None) return;
        // This fragment has its own RenderTreeBuilder, so its sequence numbers start again at 0
        // and do not clash with the grid cell that hosts it.
        builder.OpenComponent<Best.Controls.StatusBadge>(0);
        // The None class has already returned above, so only Fast (Ok), NonMoving (Warn) and every
        // other class (Muted) reach this switch.
        builder.AddAttribute(1, nameof(Best.Controls.StatusBadge.Tone), i.Movement switch
        {
            MovementClass.Fast => Best.Controls.BadgeTone.Ok,
            MovementClass.NonMoving => Best.Controls.BadgeTone.Warn,
            _ => Best.Controls.BadgeTone.Muted,
        });
        // The badge text comes from StockInsights.Label and not from the enum name, so the wording
        // shown is decided in one place.
        builder.AddAttribute(2, nameof(Best.Controls.StatusBadge.Text), StockInsights.Label(i.Movement));
        builder.CloseComponent();
    };

    /// <summary>
    /// The link to a supplier return for a batch that has expired or is about to: the route
    /// carries the batch's inward, product and remaining quantity, and why it goes back.
    /// </summary>
    static string ReturnUrl(ExpiringBatch b) =>
        $"/point-of-sale/supplier-returns?inward={b.InwardId}" +
        $"&product={b.Product.Id}" +
        $"&qty={b.Remaining.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
        $"&why={(b.Expired ? "expired" : "expiring")}";

    /// <summary>
    /// The page's load step, called with a context from the base class. Both queries share that
    /// context, so they are awaited one after the other. An EF Core context cannot run two
    /// operations at once.
    /// </summary>
    protected override async Task LoadDataAsync(PointOfSaleDbContext context)
    {
        // Today and LocationFilter come from the page base. A location change reruns this with the
        // new filter, so both lists always describe the same location.
        insights = await StockInsights.BuildAsync(context, Today, LocationFilter);
        // The 15 here is the day window that the expiring tab's note promises. If you change one,
        // change the other.
        expiring = await StockInsights.ExpiringAsync(context, Today, 15, LocationFilter);
    }

    /// <summary>
    /// Marks a product down by a percentage, or takes the mark-down off again with 0.
    /// Every new bill line of the product starts with the mark-down.
    /// </summary>
    async Task SetClearanceAsync(ProductInsight insight, decimal percent)
    {
        // A fresh context from DbFactory, separate from the one LoadDataAsync gets. It is disposed
        // before the toast and the reload, so the save is finished before the lists are read
        // again.
        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            // percent 0 removes the mark-down, and any positive value sets it. The signed-in user
            // is passed with the change.
            await StockInsights.SetClearanceAsync(context, insight.Product.Id, percent, await SignedInUserAsync());
        }

        // The toast text follows the same rule: a percent above zero means on, otherwise off. The
        // format 0.## turns 12.5 into "12.5" and 10 into "10".
        Toasts.ShowToast(new ToastOptions
        {
            Text = percent > 0
                ? $"{insight.Product.Name} is on clearance at {percent:0.##}% - new bill lines start with it."
                : $"{insight.Product.Name} is off clearance.",
            RenderStyle = ToastRenderStyle.Success,
            ShowCloseButton = true,
        });

        // The reload rebuilds insights, so the row changes place. A non-moving product stays in
        // NonMoving and now shows its badge and the Take off button. A moving product taken off
        // clearance drops out of OnClearance and leaves the non-moving grid.
        await LoadAsync();
    }

    /// <summary>
    /// All sequence numbers are fixed constants, so the diff can match frames between renders. The
    /// helpers below open regions, which lets them number their own frames from 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the page is not enabled, only NotFoundContent is rendered and nothing below it
        // runs.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        // PageTitle receives its text as a child fragment and sets the browser tab title. The
        // PageHeader below shows the same words inside the page.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Stock Movement")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Stock Movement");
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "p-3");
        builder.AddAttribute(7, "id", "stockMovement");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex align-items-end gap-3 flex-wrap mb-2");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "min-width: 280px;");
        builder.AddMarkupContent(12, "<label class=\"form-label mb-1 small\" for=\"stockMovementLocationInput\">Location</label>");
        // The location picker is keyed by int id and bound by hand: Value shows LocationId, and
        // each change goes to LocationChangedAsync.
        builder.OpenComponent<DxComboBox<LocationChoice, int>>(13);
        builder.AddComponentParameter(14, "Data", LocationChoices);
        builder.AddComponentParameter(15, "TextFieldName", "Display");
        builder.AddComponentParameter(16, "ValueFieldName", "Id");
        builder.AddComponentParameter(17, "Value", LocationId);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<int>(this, id => LocationChangedAsync(id)));
        builder.AddComponentParameter(19, "InputId", "stockMovementLocationInput");
        builder.AddComponentParameter(20, "ShowValidationIcon", false);
        // With no clear button, the box cannot be emptied from its own button, so a location id is
        // always selected.
        builder.AddComponentParameter(21, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(22, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "ms-auto d-flex gap-2 flex-wrap");
        builder.AddAttribute(25, "id", "stockMovementCounts");
        // The count badges are drawn before the Loading check. During a reload they keep showing
        // the counts of the lists loaded last time, or zero before the first load.
        CountBadge(builder, 26, Reorder.Count > 0 ? BadgeTone.Danger : BadgeTone.Ok,
            $"Re-order: {Reorder.Count}", "reorderCount");
        CountBadge(builder, 27, BadgeTone.Ok,
            $"Fast moving: {Fast.Count}", "fastCount");
        // The money figure is the sum of StockValue over the non-moving rows only, with clearance
        // rows left out. N0 uses the current culture with no decimals, so 12345.6 shows as
        // "12,346" under en-US.
        CountBadge(builder, 28, NonMoving.Count > 0 ? BadgeTone.Warn : BadgeTone.Ok,
            $"Non-moving: {NonMoving.Count} ({NonMoving.Sum(i => i.StockValue):N0} at cost)", "nonMovingCount");
        // Tone order: Danger when any batch has already expired, otherwise Warn when any batch is
        // listed, otherwise Ok.
        CountBadge(builder, 29, expiring.Any(b => b.Expired) ? BadgeTone.Danger : expiring.Count > 0 ? BadgeTone.Warn : BadgeTone.Ok,
            $"Expiring: {expiring.Count}", "expiringCount");
        builder.CloseElement();

        builder.CloseElement();

        // While Loading is set, a table skeleton stands in for the tabs, so no grid reads a
        // half-filled list.
        if (Loading)
        {
            builder.OpenComponent<Skeleton>(30);
            builder.AddComponentParameter(31, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(32, "Count", 1);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<DxTabs>(33);
            builder.AddComponentParameter(34, "CssClass", "pos-movement-tabs");
            builder.AddComponentParameter(35, "ActiveTabIndex", tab);
            // The active tab is kept in the tab field by hand. LoadDataAsync never resets it, so
            // the same tab stays open after a reload or a location change.
            builder.AddComponentParameter(36, "ActiveTabIndexChanged", EventCallback.Factory.Create<int>(this, value => tab = value));
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(tabs =>
            {
                // Each list method is passed as a RenderFragment. Its header counts only that
                // list, so the non-moving header counts only NonMoving, even though its grid also
                // shows clearance rows.
                TabPage(tabs, 0, $"Re-order ({Reorder.Count})", ReorderTab);
                TabPage(tabs, 1, $"Fast moving ({Fast.Count})", FastTab);
                TabPage(tabs, 2, $"Non-moving ({NonMoving.Count})", NonMovingTab);
                TabPage(tabs, 3, $"Expiring ({expiring.Count})", ExpiringTab);
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>Products at or under their reorder level, with the quantity to order.</summary>
    void ReorderTab(RenderTreeBuilder builder)
    {
        Note(builder, 0, "At or under the reorder level, or a fast seller with under 7 days of stock. The suggested quantity covers a month's sales (or twice the reorder level), in whole packs.");
        // With no re-order rows, the explaining note still shows above the empty state, and no
        // grid is built.
        if (Reorder.Count == 0)
        {
            Empty(builder, 1, "Nothing to re-order - every product is above its reorder level.", "reorderEmpty");
            return;
        }

        builder.OpenComponent<StandardGrid<ProductInsight>>(2);
        builder.AddComponentParameter(3, "Items", Reorder);
        // The grid's refresh calls LoadAsync, which reloads every list and not just this tab's
        // list.
        builder.AddComponentParameter(4, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(5, "CssClass", "pos-reorder-grid");
        builder.AddComponentParameter(6, "FocusedRowEnabled", false);
        // The grid's search matches against the combined text from Search, not against single
        // columns.
        builder.AddComponentParameter(7, "SearchText", (Func<ProductInsight, string>)Search);
        builder.AddAttribute(8, "Columns", (RenderFragment)(columns =>
        {
            Column(columns, 0, "Product.Code", "Code", width: "120px");
            Column(columns, 1, "Product.Name", "Product", minWidth: 200);
            Column(columns, 2, "Product.Brand.Name", "Brand", width: "120px");
            // No caption is passed here, so the grid's default caption for the Available field is
            // used.
            Column(columns, 3, "Available", null, width: "100px", format: "0.###", alignRight: true);
            Column(columns, 4, "Product.ReorderLevel", "Reorder at", width: "100px", format: "0.###", alignRight: true);
            Column(columns, 5, "Sold30", "Sold in 30 days", width: "125px", format: "0.###", alignRight: true);
            // A column with no field but a cell template gets AllowSort false from Column. Its
            // text comes from CoverText: a negative cover shows "-", zero shows "Out of stock",
            // and 2.56 shows "2.6 day(s)".
            Column(columns, 6, null, "Stock lasts", width: "110px",
                cell: cell => text => text.AddContent(0, CoverText((ProductInsight)cell.DataItem)));
            Column(columns, 7, null, "Order now", width: "130px", cell: cell => order =>
            {
                var item = (ProductInsight)cell.DataItem;
                order.OpenElement(0, "strong");
                // The suggested quantity is formatted by StockLedger.Qty and followed by a space
                // and the product's unit, all in bold.
                order.AddContent(1, StockLedger.Qty(item.SuggestedOrder));
                order.AddContent(2, " ");
                order.AddContent(3, item.Product.Unit);
                order.CloseElement();
            });
            // MovementBadge returns a fragment, so the cell adds it as content. For the None class
            // it adds nothing.
            Column(columns, 8, null, "Movement", width: "120px",
                cell: cell => badge => badge.AddContent(0, MovementBadge((ProductInsight)cell.DataItem)));
        }));
        builder.CloseComponent();
    }

    /// <summary>Products sold on many bills in the month.</summary>
    void FastTab(RenderTreeBuilder builder)
    {
        Note(builder, 0, "On 6 or more bills in the last 30 days, the most frequent first. Keep these in stock.");
        if (Fast.Count == 0)
        {
            Empty(builder, 1, "No product has sold on enough bills in the last 30 days yet.", "fastEmpty");
            return;
        }

        builder.OpenComponent<StandardGrid<ProductInsight>>(2);
        // Fast is already sorted by bills and then by quantity sold. That order is the grid's
        // starting order until a user sorts a column.
        builder.AddComponentParameter(3, "Items", Fast);
        builder.AddComponentParameter(4, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(5, "CssClass", "pos-fast-grid");
        builder.AddComponentParameter(6, "FocusedRowEnabled", false);
        builder.AddComponentParameter(7, "SearchText", (Func<ProductInsight, string>)Search);
        builder.AddAttribute(8, "Columns", (RenderFragment)(columns =>
        {
            Column(columns, 0, "Product.Code", "Code", width: "120px");
            Column(columns, 1, "Product.Name", "Product", minWidth: 200);
            Column(columns, 2, "Product.Brand.Name", "Brand", width: "120px");
            // Bills30 is a count, so unlike the quantity columns it takes no display format.
            Column(columns, 3, "Bills30", "Bills in 30 days", width: "125px", alignRight: true);
            Column(columns, 4, "Sold30", "Sold in 30 days", width: "125px", format: "0.###", alignRight: true);
            Column(columns, 5, "Available", null, width: "100px", format: "0.###", alignRight: true);
            Column(columns, 6, null, "Stock lasts", width: "110px",
                cell: cell => text => text.AddContent(0, CoverText((ProductInsight)cell.DataItem)));
            // DateField draws LastSold with the project's DateColumn component instead of a plain
            // data column.
            DateField(columns, 7, "LastSold", "Last sold");
            Column(columns, 8, null, "Re-order", width: "110px", cell: cell => badge =>
            {
                // A fast seller gets the Danger tag only when it is also flagged for re-order.
                // Otherwise the cell stays empty.
                if (((ProductInsight)cell.DataItem).Reorder)
                {
                    badge.OpenComponent<StatusBadge>(0);
                    badge.AddComponentParameter(1, "Tone", BadgeTone.Danger);
                    badge.AddComponentParameter(2, "Text", "Re-order");
                    badge.CloseComponent();
                }
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>Products that have not sold for a long time, and the ones on clearance, with the clearance switch.</summary>
    void NonMovingTab(RenderTreeBuilder builder)
    {
        Note(builder, 0, "In stock and nothing sold for 60 days or more - longest on the rack first. Put a clearance discount on a product and every new bill line gives it; take it off when the stock has gone.");
        // The empty state shows only when both lists are empty. A shop with clearance products but
        // nothing non-moving still gets the grid.
        if (NonMoving.Count == 0 && OnClearance.Count == 0)
        {
            Empty(builder, 1, "Nothing is holding the rack - every product in stock has sold in the last 60 days.", "nonMovingEmpty");
            return;
        }

        builder.OpenComponent<StandardGrid<ProductInsight>>(2);
        // The rows are the non-moving products sorted by rack days, then the moving clearance
        // products in the order of insights. The rule in OnClearance keeps any product from
        // showing twice.
        builder.AddComponentParameter(3, "Items", NonMovingAndClearance);
        builder.AddComponentParameter(4, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(5, "CssClass", "pos-nonmoving-grid");
        builder.AddComponentParameter(6, "FocusedRowEnabled", false);
        builder.AddComponentParameter(7, "SearchText", (Func<ProductInsight, string>)Search);
        builder.AddAttribute(8, "Columns", (RenderFragment)(columns =>
        {
            Column(columns, 0, "Product.Code", "Code", width: "120px");
            Column(columns, 1, "Product.Name", "Product", minWidth: 190);
            Column(columns, 2, "Product.BinId", "Bin / rack", width: "95px");
            Column(columns, 3, "OnHand", "On hand", width: "95px", format: "0.###", alignRight: true);
            // AmountField draws StockValue with the project's AmountColumn. Only the field,
            // caption and width are set.
            AmountField(columns, 4, "StockValue", "Value at cost", "120px");
            Column(columns, 5, "RackDays", "Days on rack", width: "110px", alignRight: true);
            DateField(columns, 6, "LastSold", "Last sold");
            DateField(columns, 7, "LastInward", "Last came in");
            Column(columns, 8, null, "Clearance", width: "290px", cell: cell => clearance =>
            {
                var item = (ProductInsight)cell.DataItem;
                // An item already on clearance gets its badge and a Take off button. The return
                // skips the "Clear at" button below, so each row shows one or the other.
                if (item.OnClearance)
                {
                    clearance.OpenComponent<StatusBadge>(0);
                    clearance.AddComponentParameter(1, "Tone", BadgeTone.Warn);
                    clearance.AddComponentParameter(2, "Text", $"On clearance {item.Product.ClearanceDiscountPercent:0.##}%");
                    clearance.CloseComponent();
                    clearance.AddContent(3, " ");
                    clearance.OpenComponent<DxButton>(4);
                    clearance.AddComponentParameter(5, "Text", "Take off");
                    clearance.AddComponentParameter(6, "CssClass", "pos-clearance-off ms-1");
                    // item is captured per cell, so the button acts on its own row. Passing 0m
                    // takes the mark-down off.
                    clearance.AddComponentParameter(7, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetClearanceAsync(item, 0m)));
                    // tabindex -1 keeps the row buttons out of keyboard tab order.
                    clearance.AddAttribute(8, "tabindex", "-1");
                    clearance.AddComponentParameter(9, "RenderStyle", ButtonRenderStyle.Secondary);
                    clearance.AddComponentParameter(10, "RenderStyleMode", ButtonRenderStyleMode.Text);
                    clearance.CloseComponent();
                    return;
                }

                // This branch uses sequence numbers 11 to 18, kept apart from 0 to 10 in the
                // branch above. That way a row that switches state is not diffed frame for frame
                // against the other branch's frames.
                clearance.OpenComponent<DxButton>(11);
                clearance.AddComponentParameter(12, "Text", $"Clear at {item.SuggestedClearance:0.##}%");
                clearance.AddComponentParameter(13, "CssClass", "pos-clearance-on");
                // The percent applied is the insight's SuggestedClearance, the same figure the
                // button's text shows.
                clearance.AddComponentParameter(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetClearanceAsync(item, item.SuggestedClearance)));
                clearance.AddAttribute(15, "tabindex", "-1");
                clearance.AddComponentParameter(16, "RenderStyle", ButtonRenderStyle.Secondary);
                clearance.AddComponentParameter(17, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                clearance.AddAttribute(18, "title", "Every new bill line of this product starts with this discount");
                clearance.CloseComponent();
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>Perishable batches that have expired or expire soon, each with a link to return it.</summary>
    void ExpiringTab(RenderTreeBuilder builder)
    {
        Note(builder, 0, "Batches of perishable products still in stock that have expired or expire within 15 days, the earliest first. Return to supplier opens a supplier return for the batch - the goods go back to the supplier they came from, and what is owed to that supplier goes down.");
        // As in the other tabs, the note stays above the empty state, so the 15-day rule is still
        // explained when nothing is listed.
        if (expiring.Count == 0)
        {
            Empty(builder, 1, "No perishable batch in stock is expired or about to expire.", "expiringEmpty");
            return;
        }

        builder.OpenComponent<StandardGrid<ExpiringBatch>>(2);
        builder.AddComponentParameter(3, "Items", (IReadOnlyList<ExpiringBatch>)expiring);
        builder.AddComponentParameter(4, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(5, "CssClass", "pos-expiring-grid");
        builder.AddComponentParameter(6, "FocusedRowEnabled", false);
        // The search text for a batch adds batch number, supplier, inward number and location to
        // the product's code and name.
        builder.AddComponentParameter(7, "SearchText", (Func<ExpiringBatch, string>)(b =>
            $"{b.Product.Code} {b.Product.Name} {b.BatchNo} {b.Supplier} {b.InwardNumber} {b.Location}"));
        builder.AddAttribute(8, "Columns", (RenderFragment)(columns =>
        {
            Column(columns, 0, "Product.Code", "Code", width: "120px");
            Column(columns, 1, "Product.Name", "Product", minWidth: 180);
            Column(columns, 2, "BatchNo", "Batch", width: "110px");
            DateField(columns, 3, "ExpiryDate", "Expiry");
            Column(columns, 4, null, "Status", width: "150px", cell: cell => status =>
            {
                var batch = (ExpiringBatch)cell.DataItem;
                status.OpenComponent<StatusBadge>(0);
                status.AddComponentParameter(1, "Tone", batch.Expired ? BadgeTone.Danger : BadgeTone.Warn);
                // DaysLeft counts down to the expiry date. For an expired batch with DaysLeft -3,
                // the text reads "Expired 3 day(s) ago". A batch not expired with 0 reads "Expires
                // today", and one with 5 reads "5 day(s) left".
                status.AddComponentParameter(2, "Text", batch.Expired
                    ? $"Expired {-batch.DaysLeft} day(s) ago"
                    : batch.DaysLeft == 0 ? "Expires today" : $"{batch.DaysLeft} day(s) left");
                status.CloseComponent();
            });
            Column(columns, 5, null, "In stock", width: "110px", cell: cell => stock =>
            {
                var batch = (ExpiringBatch)cell.DataItem;
                stock.OpenElement(0, "span");
                // This is a template cell, so the alignRight option of Column does not apply. The
                // span right-aligns the quantity with text-end instead.
                stock.AddAttribute(1, "class", "d-block text-end");
                stock.AddContent(2, StockLedger.Qty(batch.Remaining));
                stock.AddContent(3, " ");
                stock.AddContent(4, batch.Product.Unit);
                stock.CloseElement();
            });
            AmountField(columns, 6, "Value", "Value at cost", "120px");
            Column(columns, 7, "Location", null, width: "120px");
            Column(columns, 8, "Supplier", null, minWidth: 160);
            Column(columns, 9, "InwardNumber", "Came in on", width: "105px");
            Column(columns, 10, null, "To do", width: "170px", cell: cell => link =>
            {
                var batch = (ExpiringBatch)cell.DataItem;
                link.OpenElement(0, "a");
                link.AddAttribute(1, "class", "pos-return-link");
                // ReturnUrl writes the quantity with the invariant culture, so 2.5 stays "2.5" in
                // the query under any UI culture. For example, inward 42, product 7, 2.5 remaining
                // and expired give
                // "/point-of-sale/supplier-returns?inward=42&product=7&qty=2.5&why=expired".
                link.AddAttribute(2, "href", ReturnUrl(batch));
                link.AddAttribute(3, "title", "Open a supplier return that sends this batch back");
                link.AddContent(4, "Return to supplier");
                link.CloseElement();
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>One of the count tags above the lists.</summary>
    static void CountBadge(RenderTreeBuilder builder, int sequence, BadgeTone tone, string text, string id)
    {
        // The region gives this helper its own sequence space, so it can number from 0. The
        // caller's sequence (26 to 29) tells the diff which badge is which.
        builder.OpenRegion(sequence);
        builder.OpenComponent<StatusBadge>(0);
        builder.AddComponentParameter(1, "Tone", tone);
        builder.AddComponentParameter(2, "Text", text);
        builder.AddComponentParameter(3, "Id", id);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A tab holding one of the lists.</summary>
    static void TabPage(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        // The same region pattern is used here. The tab index passed by the caller becomes the
        // region's sequence, so the four tab pages stay apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxTabPage>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The muted line that explains a list.</summary>
    static void Note(RenderTreeBuilder builder, int sequence, string text)
    {
        // The note is a muted paragraph in its own region, so each list can place it at sequence 0
        // ahead of its own frames.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "text-muted small mt-2 mb-1");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>What a list shows when it has no rows.</summary>
    static void Empty(RenderTreeBuilder builder, int sequence, string text, string id)
    {
        // The id lets each tab's empty state be found on its own, for example reorderEmpty or
        // fastEmpty.
        builder.OpenRegion(sequence);
        builder.OpenComponent<EmptyState>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Id", id);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A grid column; a column with a cell template is not sortable.</summary>
    static void Column(RenderTreeBuilder builder, int index, string? field, string? caption,
        string? width = null, int? minWidth = null, string? format = null, bool alignRight = false,
        RenderFragment<GridDataColumnCellDisplayTemplateContext>? cell = null)
    {
        // The index serves as both the region sequence and VisibleIndex, so columns appear in the
        // order they are declared.
        builder.OpenRegion(index);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        // Each optional setting is added only when given. Anything left null or false keeps the
        // grid's default, because no parameter is passed for it.
        if (field != null) builder.AddComponentParameter(2, "FieldName", field);
        if (caption != null) builder.AddComponentParameter(3, "Caption", caption);
        if (width != null) builder.AddComponentParameter(4, "Width", width);
        if (minWidth != null) builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        if (format != null) builder.AddComponentParameter(6, "DisplayFormat", format);
        if (alignRight) builder.AddComponentParameter(7, "TextAlignment", GridTextAlignment.Right);
        if (cell != null)
        {
            // Every column with a cell template is made unsortable, even when a field name is also
            // given.
            builder.AddComponentParameter(8, "AllowSort", (bool?)false);
            builder.AddAttribute(9, "CellDisplayTemplate", cell);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A date column.</summary>
    static void DateField(RenderTreeBuilder builder, int index, string field, string caption)
    {
        builder.OpenRegion(index);
        // DateColumn gets only index, field and caption. Width and format are left to that
        // component.
        builder.OpenComponent<DateColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        builder.AddComponentParameter(3, "Caption", caption);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>An amount column.</summary>
    static void AmountField(RenderTreeBuilder builder, int index, string field, string caption, string width)
    {
        builder.OpenRegion(index);
        // AmountColumn always receives a width, unlike DateField, so each amount column sets its
        // own.
        builder.OpenComponent<AmountColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        builder.AddComponentParameter(3, "Caption", caption);
        builder.AddComponentParameter(4, "Width", width);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Renders the page interactively, without prerendering.</summary>
    sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// This nested attribute is what the class-level attribute refers to. It picks
        /// RenderModes.InteractiveNoPrerender, so the page renders interactively only, with no
        /// prerendered pass.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
