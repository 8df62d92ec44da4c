/*
 * Provides the Blazor entry screen for stock adjustment documents on top of the generic
 * point-of-sale document page, through overrides that supply numbering keys, line access, the
 * form, list columns, search, cloning, fingerprinting and export. The header form and the signed
 * lines editor write straight into Entity, and the editor's Changed callback runs
 * PosTotals.Recalculate on it. At validation, blank rows are dropped, quantity signs are forced by
 * the reason, line rules are checked and, if those pass, outgoing quantities are checked against
 * stock at the chosen location. After a save the adjustment is posted to the stock ledger, the
 * stock view is reloaded and the document is posted to the books.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using DevExpress.Blazor;
using PointOfSale.Models;
using PointOfSale.Services;
using Best.Controls;
using Best.Core.Entry;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Stock adjustments: a stocktake gain or loss, a breakage, an expiry, a return to supplier.
/// Reasons that take stock off (damage, expired, returned to supplier)
/// save the quantities as minus; opening balance saves them as plus; the others keep the
/// sign as entered.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/stock-adjustments")]
[StockAdjustments.NoPrerenderMode]
public class StockAdjustments : PosDocumentPage<StockAdjustment, StockAdjustmentLine>
{
    /// <summary>
    /// An empty set of field checks for the entry screen; the reason and location boxes also turn
    /// validation off, so this page's own checks run in ValidateBeforeSaveAsync.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields = [];

    /// <summary>
    /// Set once the URL prefill has been applied, so a later OnLoadedAsync on the same component
    /// does not rebuild the lines from the query again.
    /// </summary>
    private bool prefilled;

    // Filled in from the URL when another screen opens a prefilled adjustment.
    [SupplyParameterFromQuery(Name = "product")] public int? PrefillProduct { get; set; }
    /// <summary>
    /// Its sign is ignored: OnLoadedAsync stores minus its absolute value, so qty=5 and qty=-5 both
    /// give -5, and a missing qty gives 0.
    /// </summary>
    [SupplyParameterFromQuery(Name = "qty")] public decimal? PrefillQuantity { get; set; }
    /// <summary>
    /// Used only when it matches the Id of one of Locations; otherwise the location set by
    /// CreateNew stays.
    /// </summary>
    [SupplyParameterFromQuery(Name = "location")] public int? PrefillLocation { get; set; }
    /// <summary>
    /// Only "return" and "expired" are recognised; any other value, including none, leaves the
    /// reason as it was.
    /// </summary>
    [SupplyParameterFromQuery(Name = "reason")] public string? PrefillReason { get; set; }
    /// <summary>
    /// Taken only when 1 to 300 characters long; an empty or longer note is ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "note")] public string? PrefillNote { get; set; }

    /// <summary>
    /// Sequence key, serial prefix and label handed to the base page; the serial box shows "#auto
    /// on save" while the number is empty.
    /// </summary>
    protected override string SequenceKey => "StockAdjustment";
    protected override string SerialPrefix => "SA";
    protected override string EntityLabel => "adjustment";
    /// <summary>
    /// A document is named by its reason label rather than by its serial number.
    /// </summary>
    protected override string DisplayName(StockAdjustment entity) =>
        EnumOption<AdjustmentReason>.Label(entity.Reason);

    protected override List<StockAdjustmentLine> LinesOf(StockAdjustment document) => document.Lines;

    /// <summary>
    /// Saved lines are found by the foreign key alone, without loading the adjustment itself.
    /// </summary>
    protected override IQueryable<StockAdjustmentLine> StoredLines(PointOfSale.Data.PointOfSaleDbContext context, int documentId) =>
        context.StockAdjustmentLines.Where(l => l.StockAdjustmentId == documentId);

    /// <summary>
    /// Only the foreign key ties the line to its document; both navigation references are cleared
    /// so EF Core does not also track the referenced adjustment and product objects when the line
    /// is attached.
    /// </summary>
    protected override void Attach(StockAdjustmentLine line, int documentId)
    {
        line.StockAdjustmentId = documentId;
        line.StockAdjustment = null!;
        line.Product = null!;
    }

    /// <summary>The reasons that take stock off. Their quantities save as minus.</summary>
    public static bool TakesOff(AdjustmentReason reason) => reason switch
    {
        AdjustmentReason.Damage or
        AdjustmentReason.Expired or AdjustmentReason.ReturnedToSupplier => true,
        _ => false
    };

    /// <summary>
    /// A disabled page renders the not-found content and nothing else. Sequence numbers are fixed
    /// literals, as the render-tree diff requires, so a new frame needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The entry screen gets the page itself as IEntryScreen, and the form and grid columns as
        // fragments built by BuildFields and BuildColumns.
        builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Stock Adjustments");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(91, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the header form, the item count with the sign hint, and the lines editor, each field
    /// bound two-way to Entity.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<DxFormLayoutItem>(10);
            items.AddComponentParameter(11, "Caption", "Adjustment No");
            items.AddComponentParameter(12, "ColSpanMd", 2);
            items.AddAttribute(13, "ChildContent", (RenderFragment<object>)(_ => field =>
            {
                field.OpenComponent<DxTextBox>(14);
                field.AddComponentParameter(15, "InputId", SerialInputId);
                field.AddComponentParameter(16, "NullText", "#auto on save");
                field.AddComponentParameter(17, "Text", Entity.SerialNumber);
                field.AddComponentParameter(18, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                field.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                field.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(21);
            items.AddComponentParameter(22, "Caption", "Date");
            items.AddComponentParameter(23, "ColSpanMd", 2);
            items.AddAttribute(24, "ChildContent", (RenderFragment<object>)(_ => field =>
            {
                // The picked date may carry a time; PrepareForSave trims it to the date before
                // storing.
                field.OpenComponent<AppDateEdit<DateTime>>(25);
                field.AddComponentParameter(26, "InputId", "stockAdjustmentDateInput");
                field.AddComponentParameter(27, "ShowValidationIcon", (bool?)true);
                field.AddComponentParameter(28, "Date", Entity.DocumentDate);
                field.AddComponentParameter(29, "DateChanged",
                    EventCallback.Factory.Create<DateTime>(this, value => Entity.DocumentDate = value));
                field.AddComponentParameter(30, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DocumentDate));
                field.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(32);
            items.AddComponentParameter(33, "Caption", "Reason");
            items.AddComponentParameter(34, "ColSpanMd", 3);
            items.AddAttribute(35, "ChildContent", (RenderFragment<object>)(_ => field =>
            {
                // A reason change re-renders the sign hint below and decides at validation whether
                // quantity signs are forced.
                field.OpenComponent<EnumComboBox<AdjustmentReason>>(36);
                field.AddComponentParameter(37, "InputId", "stockAdjustmentReasonInput");
                field.AddComponentParameter(38, "ValidationEnabled", false);
                field.AddComponentParameter(39, "Value", Entity.Reason);
                field.AddComponentParameter(40, "ValueChanged",
                    EventCallback.Factory.Create<AdjustmentReason>(this, value => Entity.Reason = value));
                field.AddComponentParameter(41, "ValueExpression", (Expression<Func<AdjustmentReason>>)(() => Entity.Reason));
                field.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(43);
            items.AddComponentParameter(44, "Caption", "Location");
            items.AddComponentParameter(45, "ColSpanMd", 5);
            items.AddAttribute(46, "ChildContent", (RenderFragment<object>)(_ => field =>
            {
                // Only locations in LocationChoices can be picked; the chosen id feeds both the
                // stock view and the shortage check.
                field.OpenComponent<LookupComboBox<StockLocation>>(47);
                field.AddComponentParameter(48, "Data", LocationChoices);
                field.AddComponentParameter(49, "InputId", "stockAdjustmentLocationInput");
                field.AddComponentParameter(50, "NullText", "#where the stock is");
                field.AddComponentParameter(51, "ItemLabel", "location");
                field.AddComponentParameter(52, "ValidationEnabled", false);
                field.AddComponentParameter(53, "Value", Entity.LocationId);
                field.AddComponentParameter(54, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, (Func<int, Task>)(async value =>
                    {
                        // The new id is stored before the stock reload is awaited.
                        Entity.LocationId = value;
                        await LoadStockAsync();
                    })));
                field.AddComponentParameter(55, "ValueExpression", (Expression<Func<int>>)(() => Entity.LocationId));
                field.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(57);
            items.AddComponentParameter(58, "Caption", "Notes");
            items.AddComponentParameter(59, "ColSpanMd", 12);
            items.AddAttribute(60, "ChildContent", (RenderFragment<object>)(_ => field =>
            {
                field.OpenComponent<DxTextBox>(61);
                field.AddComponentParameter(62, "InputId", "stockAdjustmentNotesInput");
                field.AddComponentParameter(63, "NullText", "#what happened - who counted, which supplier it went back to");
                field.AddComponentParameter(64, "Text", Entity.Notes);
                field.AddComponentParameter(65, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
                field.AddComponentParameter(66, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
                field.CloseComponent();
            }));
            items.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "d-flex align-items-center gap-3 mt-2 mb-1 flex-wrap");
        builder.AddMarkupContent(70, "<strong>Items</strong>");
        builder.OpenComponent<StatusBadge>(71);
        builder.AddComponentParameter(72, "Tone", BadgeTone.Info);
        // Counts only lines with a product, so the blank starter row counts as nothing: three rows
        // with one still blank show "2 item(s)".
        builder.AddComponentParameter(73, "Text", $"{Entity.Lines.Count(l => l.ProductId > 0)} item(s)");
        builder.CloseComponent();
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "text-muted small");
        // The hint follows TakesOff, matching how ValidateBeforeSaveAsync will treat the signs.
        builder.AddContent(77, TakesOff(Entity.Reason)
            ? "This reason takes stock off - the quantities are saved as minus."
            : "Quantity is what is added; a minus quantity takes stock off.");
        builder.CloseElement();
        builder.CloseElement();

        // The editor works on Entity.Lines in place at cost, with signed quantities and no
        // discount or GST, and reports each change through Changed to Recalculate so totals stay
        // current.
        builder.OpenComponent<PosLinesEditor<StockAdjustmentLine>>(79);
        builder.AddComponentParameter(80, "Lines", Entity.Lines);
        builder.AddComponentParameter(81, "Products", Products);
        builder.AddComponentParameter(82, "Stock", Stock);
        builder.AddComponentParameter(83, "Changed", EventCallback.Factory.Create(this, Recalculate));
        builder.AddComponentParameter(84, "AtCost", true);
        builder.AddComponentParameter(85, "Signed", true);
        builder.AddComponentParameter(86, "ShowDiscount", false);
        builder.AddComponentParameter(87, "ShowGst", false);
        builder.AddComponentParameter(88, "RateCaption", "Cost");
        builder.AddComponentParameter(89, "QuantityCaption", "Qty (+ / -)");
        builder.AddComponentParameter(90, "Today", Today);
        builder.CloseComponent();
    }

    /// <summary>
    /// Columns of the list grid; each field name is a property path on StockAdjustment.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(92);
        builder.AddComponentParameter(93, "VisibleIndex", 0);
        builder.AddComponentParameter(94, "FieldName", "SerialNumber");
        builder.AddComponentParameter(95, "Caption", "Adjustment No");
        builder.AddComponentParameter(96, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(98);
        builder.AddComponentParameter(99, "VisibleIndex", 1);
        builder.AddComponentParameter(100, "FieldName", "DocumentDate");
        builder.AddComponentParameter(101, "Caption", "Date");
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<AdjustmentReason>>(103);
        builder.AddComponentParameter(104, "VisibleIndex", 2);
        builder.AddComponentParameter(105, "FieldName", "Reason");
        builder.AddComponentParameter(106, "Width", "170px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(108);
        builder.AddComponentParameter(109, "VisibleIndex", 3);
        // The nested path depends on Query including Location.
        builder.AddComponentParameter(110, "FieldName", "Location.Name");
        builder.AddComponentParameter(111, "Caption", "Location");
        builder.AddComponentParameter(112, "Width", "140px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(114);
        builder.AddComponentParameter(115, "VisibleIndex", 4);
        builder.AddComponentParameter(116, "Caption", "Items");
        builder.AddComponentParameter(117, "Width", "80px");
        builder.AddComponentParameter(118, "AllowSort", (bool?)false);
        // The count is computed in a template with no field name, so the column is not sortable;
        // it counts every line, with or without a product.
        builder.AddAttribute(119, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(120, ((StockAdjustment)context.DataItem).Lines.Count)));
        builder.CloseComponent();

        // TotalAmount is the total PosTotals.Recalculate sets, so with minus quantities the value
        // can be negative.
        builder.OpenComponent<AmountColumn>(122);
        builder.AddComponentParameter(123, "VisibleIndex", 5);
        builder.AddComponentParameter(124, "FieldName", "TotalAmount");
        builder.AddComponentParameter(125, "Caption", "Value");
        builder.AddComponentParameter(126, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(128);
        builder.AddComponentParameter(129, "VisibleIndex", 6);
        builder.AddComponentParameter(130, "FieldName", "Notes");
        builder.AddComponentParameter(131, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(133);
        builder.CloseComponent();
    }

    /// <summary>
    /// A new adjustment starts at today's date and the default location with one blank line, so the
    /// editor opens with a row; if left untouched, that row is removed at validation.
    /// </summary>
    protected override StockAdjustment CreateNew()
    {
        StockAdjustment adjustment = new() { DocumentDate = Today, LocationId = DefaultLocationId };
        adjustment.Lines.Add(new StockAdjustmentLine());
        return adjustment;
    }

    /// <summary>
    /// Applies the URL prefill only once, only to an unsaved adjustment (Id 0), and only when the
    /// product id resolves through ProductOf.
    /// </summary>
    protected override async Task OnLoadedAsync(PointOfSale.Data.PointOfSaleDbContext context)
    {
        // The base load runs first; the prefill below reads Entity, Locations and ProductOf.
        await base.OnLoadedAsync(context);

        // A fresh adjustment arriving with a product in the URL - product, quantity and the where.
        if (!prefilled && PrefillProduct is { } productId && ProductOf(productId) is { } product && Entity.Id == 0)
        {
            prefilled = true;
            // Any other value, or none, keeps the reason the entity already has.
            Entity.Reason = PrefillReason switch
            {
                "return" => AdjustmentReason.ReturnedToSupplier,
                "expired" => AdjustmentReason.Expired,
                _ => Entity.Reason
            };
            Entity.LocationId = PrefillLocation is { } location && Locations.Any(l => l.Id == location)
                ? location : Entity.LocationId;
            Entity.Notes = PrefillNote?.Length is > 0 and <= 300 ? PrefillNote : Entity.Notes;
            // The prefill replaces all existing lines, including the blank starter row, with a
            // single line costed at the product's cost price.
            Entity.Lines = [new StockAdjustmentLine
            {
                ProductId = product.Id,
                Description = product.Name,
                // The prefilled quantity always takes stock off.
                Quantity = -Math.Abs(PrefillQuantity ?? 0),
                Rate = product.CostPrice
            }];
            // Totals are refreshed after the lines are replaced, then stock is loaded for the
            // location just chosen; with no location (0 or less) the current stock view stays.
            Recalculate();
            Stock = Entity.LocationId > 0
                ? await StockLedger.AtLocationAsync(context, Entity.LocationId)
                : Stock;
        }
    }

    private void Recalculate() => PosTotals.Recalculate(Entity);

    /// <summary>
    /// Returns false, after showing up to four problems, to stop the save. The order matters: blank
    /// rows first, then sign forcing, then recalculation, so totals and checks see the final
    /// quantities.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // An untouched blank row is not a line.
        Entity.Lines.RemoveAll(l => l.ProductId == 0 && l.Quantity == 0);

        // The reason decides the sign: reducing reasons always take stock off,
        // opening balance always brings it in.
        if (TakesOff(Entity.Reason))
        {
            // Quantities 5 and -2 both become their minus form: -5 and -2.
            Entity.Lines.ForEach(l => l.Quantity = -Math.Abs(l.Quantity));
        }
        else if (Entity.Reason == AdjustmentReason.OpeningStock)
        {
            // Opening stock forces plus: -3 becomes 3. Other reasons keep the sign as entered.
            Entity.Lines.ForEach(l => l.Quantity = Math.Abs(l.Quantity));
        }

        // Totals are recalculated because the sign changes above alter the line amounts.
        Recalculate();
        // Line rules are checked with signed quantities allowed, so minus lines are not treated as
        // problems.
        List<string> problems = PosWorkflow.LineProblems(Entity, signed: true);

        if (problems.Count == 0)
        {
            // A minus quantity must not take the place below nought.
            await using PointOfSale.Data.PointOfSaleDbContext context = await DbFactory.CreateDbContextAsync();
            // Wanted groups the lines into a dictionary; only negative net values are kept and
            // flipped to positive, so a key netting -3 asks for 3 units and a key netting +2 is
            // left out. The document's own id (0 when new) is passed as sourceId.
            problems.AddRange(await StockLedger.ShortagesAsync(context, Entity.LocationId,
                StockLedger.Wanted(Entity.Lines).Where(x => x.Value < 0)
                    .ToDictionary(x => x.Key, x => -x.Value),
                StockMovementKind.Adjustment,
                sourceId: Entity.Id));
        }

        if (problems.Count > 0)
        {
            // Only the first four problems are shown, joined by spaces.
            ShowError(string.Join(" ", problems.Take(4)));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs on the entity passed in, not on Entity: strips the time from the date and recalculates
    /// its totals before storing.
    /// </summary>
    protected override void PrepareForSave(StockAdjustment entity)
    {
        base.PrepareForSave(entity);
        entity.DocumentDate = entity.DocumentDate.Date;
        PosTotals.Recalculate(entity);
    }

    protected override async Task AfterSavedAsync(StockAdjustment entity, bool wasEditing)
    {
        // A fresh context is used; the ledger is posted before the stock reload and the posting to
        // the books.
        await using PointOfSale.Data.PointOfSaleDbContext context = await DbFactory.CreateDbContextAsync();
        await StockLedger.PostAsync(context, entity);
        await LoadStockAsync();
        await PostToBooksAsync("adjustment", entity.Id);
    }

    /// <summary>
    /// Matches the pattern against serial number, notes or the description of any line, so one
    /// matching line returns its whole adjustment.
    /// </summary>
    protected override IQueryable<StockAdjustment> ApplySearch(IQueryable<StockAdjustment> query, string text)
    {
        string pattern = PosEntryPage<StockAdjustment>.LikePattern(text);
        return query.Where(a => EF.Functions.Like(a.SerialNumber, pattern) ||
                                EF.Functions.Like(a.Notes, pattern) ||
                                a.Lines.Any(l => EF.Functions.Like(l.Description, pattern)));
    }

    /// <summary>
    /// Loads the location and the lines in SortOrder; newest date first, and within one date the
    /// higher Id first.
    /// </summary>
    protected override IQueryable<StockAdjustment> Query(PointOfSale.Data.PointOfSaleDbContext context) =>
        context.StockAdjustments.Include(a => a.Location)
               .Include(a => a.Lines.OrderBy(l => l.SortOrder))
               .OrderByDescending(a => a.DocumentDate).ThenByDescending(a => a.Id);

    /// <summary>
    /// Copies the reason and the lines in SortOrder through CopyLine, keeping each line's document
    /// id; the shared header fields come from CopyHeader.
    /// </summary>
    protected override StockAdjustment Clone(StockAdjustment s)
    {
        StockAdjustment copy = new() { Reason = s.Reason, Lines = s.Lines.OrderBy(l => l.SortOrder)
            .Select(l =>
            {
                StockAdjustmentLine c = CopyLine(l);
                c.StockAdjustmentId = l.StockAdjustmentId;
                return c;
            }).ToList() };
        CopyHeader(s, copy);
        return copy;
    }

    /// <summary>
    /// The reason is joined in alongside the header and line prints with "|", so changing only the
    /// reason changes the fingerprint.
    /// </summary>
    protected override string Fingerprint(StockAdjustment e) => string.Join("|",
        HeaderPrint(e), e.Reason, LinesPrint(e.Lines));

    /// <summary>
    /// Export columns in grid order plus created and updated times; Location uses ?. so an
    /// adjustment loaded without its location exports an empty cell instead of failing.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Adjustment No", (StockAdjustment e) => e.SerialNumber),
        Col("Date", (StockAdjustment e) => e.DocumentDate),
        Col("Reason", (StockAdjustment e) => EnumOption<AdjustmentReason>.Label(e.Reason)),
        Col("Location", (StockAdjustment e) => e.Location?.Name),
        Col("Items", (StockAdjustment e) => e.Lines.Count),
        Col("Value", (StockAdjustment e) => e.TotalAmount),
        Col("Notes", (StockAdjustment e) => e.Notes),
        Col("Created", (StockAdjustment e) => e.CreatedLocal),
        Col("Updated", (StockAdjustment e) => e.UpdatedLocal)
    ];

    /// <summary>
    /// Applied to the page class above, it sets the interactive render mode without prerendering.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
