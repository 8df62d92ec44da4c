using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using Best.Controls;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

// Stock inward (GR) - goods bought, and the stock they put in. Saving it sets each product's cost price
// to the last rate paid, posts the stock to the ledger and passes the entry on to the books.
// A new supplier can be added here without leaving, hence PosPartyQuickAdd.
public partial class StockInwards : PosDocumentPage<StockInward, StockInwardLine>
{
    // Mandatory fields of this screen, each with the control that flags it.
    private static readonly (string Field, string ControlSelector)[] ValidatedFields =
    [
        (nameof(StockInward.SupplierId), "#stockInwardSupplierInput")
    ];

    // A deactivated party stays offered while a saved transaction points at it - otherwise "pick the
    // supplier" lists nothing on a done transaction and the combo shows blank.
    private IEnumerable<PosSupplier> SupplierChoices =>
        suppliers.Where(
            s => s.IsActive || s.Id == Entity.SupplierId);

    protected override string SequenceKey => "StockInward";
    protected override string SerialPrefix => "GR";
    protected override string EntityLabel => "stock inward";

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Inward No", e => e.SerialNumber),
        Col("Date", e => e.DocumentDate),
        Col("Supplier", e => e.Supplier?.Name),
        Col("Bill no", e => e.SupplierBillNo),
        Col("Bill date", e => e.SupplierBillDate),
        Col("Location", e => e.Location?.Name),
        Col("Items", e => e.Lines.Count),
        Col("Taxable", e => e.SubTotal),
        Col("Tax", e => e.TaxTotal),
        Col("Value", e => e.TotalAmount),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    // The supplier list - the combo, the display name and the stock posting all read it.
    private List<PosSupplier> suppliers = [];

    /// <summary>
    /// Falls back to the loaded supplier list when the navigation isn't loaded, and to the serial
    /// number when there is no supplier.
    /// </summary>
    protected override string DisplayName(StockInward entity) =>
        entity.Supplier?.Name
        ?? suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.Name
        ?? entity.SerialNumber;

    protected override List<StockInwardLine> LinesOf(StockInward document) => document.Lines;

    protected override IQueryable<StockInwardLine> StoredLines(PointOfSaleDbContext context, int documentId) =>
        context.StockInwardLines.Where(l => l.StockInwardId == documentId);

    /// <summary>
    /// Navigation objects are cleared so only the key ties the line to its document and product,
    /// which keeps EF from trying to insert or attach them too.
    /// </summary>
    protected override void Attach(StockInwardLine line, int documentId)
    {
        line.StockInwardId = documentId;
        line.StockInward = null;
        line.Product = null;
    }

    /// <summary>
    /// The header's navigations are cleared for the same reason; only LocationId and SupplierId are
    /// saved.
    /// </summary>
    protected override void ClearObjects(StockInward entity)
    {
        entity.Location = null;
        entity.Supplier = null;
    }

    protected override StockInward CreateNew()
    {
        // A new entry starts with one empty line so the editor has a row to type into.
        StockInward entity = new() { DocumentDate = Today, LocationId = DefaultLocationId };
        entity.Lines.Add(new StockInwardLine());
        return entity;
    }

    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        await base.OnLoadedAsync(context);
        suppliers = await context.Suppliers.AsNoTracking()
            .OrderBy(s => s.Name).ToListAsync();
    }

    // The GST leg is the supplier's: outside the state gets IGST on its lines, inside gets CGST+SGST.
    private void SupplierPicked()
    {
        // Picking a supplier the list doesn't hold leaves InterState as it was.
        PosSupplier? supplier = suppliers.FirstOrDefault(s => s.Id == Entity.SupplierId);
        if (supplier != null)
        {
            Entity.InterState = supplier.InterState;
            Recalculate();
        }
    }

    private void Recalculate() => PosTotals.Recalculate(Entity);

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Blank lines out, then the shared line rules plus the document's own requirements:
        // a supplier, and a date on every perishable line (shelf life runs off it).
        Entity.Lines.RemoveAll(
            l => l.ProductId == 0 && l.Quantity == 0);
        // Totals are redone after blank lines go, so the checks and the saved figures match the
        // lines that remain.
        Recalculate();
        List<string> problems = PosWorkflow.LineProblems(Entity, false, true);
        if (Entity.SupplierId <= 0)
        {
            problems.Insert(0, "Pick the supplier.");
        }

        foreach (StockInwardLine line in Entity.Lines.Where(
            l => ProductOf(l.ProductId) is { IsPerishable: true } && !l.ExpiryDate.HasValue))
        {
            problems.Add($"{ProductOf(line.ProductId)!.Display} is perishable - give its expiry date.");
        }

        // Expiry is compared by date only, so an item expiring on the day it came in passes.
        foreach (StockInwardLine line in Entity.Lines.Where(
            l => l.ExpiryDate.HasValue && l.ExpiryDate.Value.Date < Entity.DocumentDate.Date))
        {
            problems.Add($"{ProductOf(line.ProductId)?.Display}: the expiry date is before the goods came in.");
        }

        // Runs only for an edit of a saved entry, and only once the cheaper checks have passed, so
        // a new inward never reads the stored lines.
        if (problems.Count == 0 && Entity.Id != 0)
        {
            // An edit that takes quantity off this stock-in must not leave the location short:
            // only what each stored product drops by is checked against the stock on hand.
            await using PointOfSaleDbContext context = await DbFactory.CreateDbContextAsync();
            // Quantities now on the screen, keyed by product, to set against what is stored for
            // this inward.
            Dictionary<int, decimal> now = StockLedger.Wanted(Entity.Lines);
            Dictionary<int, decimal> before = await context.StockInwardLines.AsNoTracking()
                .Where(l => l.StockInwardId == Entity.Id)
                .GroupBy(l => l.ProductId)
                .Select(g => new { g.Key, Quantity = g.Sum(l => l.Quantity) })
                .ToDictionaryAsync(x => x.Key, x => x.Quantity);
            // Only products whose stored quantity fell are checked, and only by the amount they
            // fell. Example: 10 stored, 6 now, so 4 must still be on hand. A product dropped from
            // the entry counts at 0 now; products that rose or are new never appear.
            Dictionary<int, decimal> delta = before
                .ToDictionary(b => b.Key, b => b.Value - now.GetValueOrDefault(b.Key))
                .Where(x => x.Value > decimal.Zero)
                .ToDictionary(x => x.Key, x => x.Value);
            problems.AddRange(await StockLedger.ShortagesAsync(
                context, Entity.LocationId, delta));
        }

        if (problems.Count > 0)
        {
            // At most four problems are shown, so the message stays readable; the supplier
            // problem, inserted first, is always among them.
            ShowError(string.Join(" ", problems.Take(4)));
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(StockInward entity)
    {
        base.PrepareForSave(entity);
        // The time part is stripped so list ordering and the expiry comparison work by day.
        entity.DocumentDate = entity.DocumentDate.Date;
        PosTotals.Recalculate(entity);
    }

    protected override async Task AfterSavedAsync(StockInward entity, bool wasEditing)
    {
        // One context for the stock posting and the cost update.
        await using PointOfSaleDbContext context = await DbFactory.CreateDbContextAsync();
        PosSupplier? supplier = suppliers.FirstOrDefault(s => s.Id == entity.SupplierId);
        await StockLedger.PostAsync(context, entity, supplier?.Name);

        // The last charged rate becomes the product's cost - the base of its gross profit.
        Dictionary<int, decimal> costs = entity.Lines
            .Where(l => l.ProductId > 0 && l.Rate > 0)
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Last().Rate);
        List<int> ids = [.. costs.Keys];
        // Products are loaded tracked so the cost changes are written by the single
        // SaveChangesAsync below, together with the stock posting.
        List<Product> products = await context.Products.Where(p => ids.Contains(p.Id)).ToListAsync();
        foreach (Product product in products)
        {
            product.CostPrice = costs[product.Id];
        }

        await context.SaveChangesAsync();
        // Lookups and stock are reloaded after the save so the editor shows the new cost and
        // on-hand figures.
        await ReloadLookupsAsync();
        await LoadStockAsync();

        await PostToBooksAsync("inward", entity.Id);
    }

    protected override IQueryable<StockInward> ApplySearch(IQueryable<StockInward> query, string text)
    {
        string pattern = LikePattern(text);
        return query.Where(i =>
            EF.Functions.Like(i.SerialNumber, pattern)
            || EF.Functions.Like(i.Supplier.Name, pattern)
            || EF.Functions.Like(i.SupplierBillNo, pattern)
            || i.Lines.Any(l => EF.Functions.Like(l.Description, pattern)
                || EF.Functions.Like(l.BatchNo, pattern)));
    }

    protected override IQueryable<StockInward> Query(PointOfSaleDbContext context) => context.StockInwards
        .Include(i => i.Supplier)
        .Include(i => i.Location)
        .Include(i => i.Lines.OrderBy(l => l.SortOrder))
        .OrderByDescending(i => i.DocumentDate)
        .ThenByDescending(i => i.Id);

    /// <summary>
    /// The copy keeps the supplier, the bill details and the lines in SortOrder, so Fingerprint
    /// compares like with like.
    /// </summary>
    protected override StockInward Clone(StockInward s)
    {
        StockInward e = new()
        {
            SupplierId = s.SupplierId,
            SupplierBillNo = s.SupplierBillNo,
            SupplierBillDate = s.SupplierBillDate,
            Lines = s.Lines.OrderBy(l => l.SortOrder).Select(l =>
            {
                StockInwardLine c = CopyLine(l);
                c.StockInwardId = l.StockInwardId;
                return c;
            }).ToList()
        };
        CopyHeader(s, e);
        return e;
    }

    /// <summary>
    /// Any change to the header, supplier, bill number, bill date or lines changes this string.
    /// </summary>
    protected override string Fingerprint(StockInward e) => string.Join('|',
        HeaderPrint(e), e.SupplierId, e.SupplierBillNo,
        e.SupplierBillDate, LinesPrint(e.Lines));
}
