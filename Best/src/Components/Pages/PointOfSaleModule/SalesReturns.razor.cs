using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;
using System.Linq;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Sales returns - goods coming back, optionally against an original bill. Lines
/// returned against a bill are capped by what it sold, less what earlier returns
/// against it already gave back; the refund is paid by a chosen mode, with credit
/// kept against the customer.
/// Route: /point-of-sale/sales-returns.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/sales-returns")]
public partial class SalesReturns : PosDocumentPage<SalesReturn, SalesReturnLine>
{
    static readonly (string, string)[] ValidatedFields = [];

    private List<SaleBill> bills = [];
    
    protected override string SequenceKey => "SalesReturn";

    protected override string SerialPrefix => "SR";

    protected override string EntityLabel => "return";

    protected override string DisplayName(SalesReturn entity) => entity.PartyName;

    protected override List<SalesReturnLine> LinesOf(SalesReturn document) => document.Lines;

    protected override IQueryable<SalesReturnLine> StoredLines(PointOfSaleDbContext context, int documentId)
        => context.SalesReturnLines.Where(l => l.SalesReturnId == documentId);

    /// <summary>
    /// Navigation objects are cleared so only the foreign keys are written and attached graphs
    /// aren't inserted again.
    /// </summary>
    protected override void Attach(SalesReturnLine line, int documentId)
    {
        line.SalesReturnId = documentId;
        line.SalesReturn = null;
        line.Product = null;
    }

    /// <summary>
    /// The header's navigations are cleared for the same reason; only their Ids are stored.
    /// </summary>
    protected override void ClearObjects(SalesReturn entity)
    {
        entity.Location = null;
        entity.Customer = null;
        entity.SaleBill = null;
    }

    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        await base.OnLoadedAsync(context);
        // Only the newest 500 bills are offered to pick from; an older bill won't appear in the
        // list.
        bills = await context.SaleBills.AsNoTracking()
            .Include(b => b.Customer)
            .OrderByDescending(b => b.DocumentDate).ThenByDescending(b => b.Id)
            .Take(500)
            .ToListAsync();
    }
    
    /// <summary>
    /// The bill picked on the original - carry customer, location and the tax mode over.
    /// While no line is filled yet, the bill's lines are copied in as the starting point.
    /// </summary>
    private async Task BillPickedAsync()
    {
        // A cleared bill leaves the copied customer, location and lines as they are.
        if (Entity.SaleBillId is not { } billId) return;

        await using var context = await DbFactory.CreateDbContextAsync();

        if (await context.SaleBills.AsNoTracking()
            .Include(b => b.Customer)
            .Include(b => b.Lines)
            .FirstOrDefaultAsync(b => b.Id == billId) is { } bill)
        {
            Entity.CustomerId = bill.CustomerId;
            Entity.CustomerName = bill.PartyName;
            Entity.LocationId = bill.LocationId;
            Entity.InterState = bill.InterState;
            Entity.TaxInclusive = bill.TaxInclusive;

            // The bill's lines are copied only while every row is still blank, so picking a bill
            // after lines are entered never overwrites them.
            if (Entity.Lines.All(l => l.ProductId == 0))
                Entity.Lines = [.. bill.Lines.OrderBy(l => l.SortOrder).Select(l => new SalesReturnLine
                {
                    ProductId = l.ProductId,
                    Description = l.Description,
                    Quantity = l.Quantity,
                    Rate = l.Rate,
                    DiscountPercent = l.DiscountPercent,
                    GstPercent = l.GstPercent,
                })];

            // Totals are recomputed after the copy because the tax mode and lines just changed;
            // stock is reloaded for the bill's location.
            Recalculate();
            await LoadStockAsync();
        }
    }

    private void Recalculate() => PosTotals.Recalculate(Entity);

    /// <summary>
    /// Blank rows are dropped before checking. A line returning more than the bill
    /// still has left to return is refused, quoting what the bill allows; a credit
    /// refund needs a customer.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Blank rows - no product and no quantity - are left out.
        Entity.Lines.RemoveAll(l => l.ProductId == 0 && l.Quantity == 0);
        // Totals are recomputed after blank rows go, so the saved totals match the lines that
        // remain.
        Recalculate();

        List<string> problems = PosWorkflow.LineProblems(Entity);

        // The bill ceiling is checked only once the lines pass their own checks, so one message
        // list isn't mixed with quantity errors from bad lines.
        if (problems.Count == 0 && Entity.SaleBillId is { } billId)
        {
            await using var context = await DbFactory.CreateDbContextAsync();

            // What each product on the bill sold, and what previous returns against
            // it gave back - the ceiling for what this return may give back. One
            // aggregate each, not one query per line.
            var sold = await context.SaleBillLines.AsNoTracking()
                .Where(l => l.SaleBillId == billId)
                .GroupBy(l => l.ProductId)
                .Select(g => new { g.Key, Quantity = g.Sum(l => l.Quantity) })
                .ToDictionaryAsync(x => x.Key, x => x.Quantity);

            // This return's own stored lines are excluded, so re-saving an edited return doesn't
            // count its earlier quantities against itself.
            var returned = await context.SalesReturnLines.AsNoTracking()
                .Where(l => l.SalesReturn!.SaleBillId == billId && l.SalesReturnId != Entity.Id)
                .GroupBy(l => l.ProductId)
                .Select(g => new { g.Key, Quantity = g.Sum(l => l.Quantity) })
                .ToDictionaryAsync(x => x.Key, x => x.Quantity);

            // Quantities are checked per product as summed by StockLedger.Wanted, so a product
            // split over several lines is capped on its total.
            foreach (var (productId, quantity) in StockLedger.Wanted(Entity.Lines))
            {
                // Example: bill sold 5, earlier returns gave back 3, so left is 2 and returning 3
                // is refused. A product not on the bill has 0 sold, so any quantity of it is
                // refused.
                decimal left = sold.GetValueOrDefault(productId) - returned.GetValueOrDefault(productId);

                if (quantity > left)
                    problems.Add($"{ProductOf(productId)?.Display}: {StockLedger.Qty(quantity)} returned, but the bill has only {StockLedger.Qty(Math.Max(0, left))} left to return.");
            }
        }

        // Refunding by credit keeps the amount against the customer - that needs a
        // customer to hold it.
        if (problems.Count == 0 && Entity.RefundMode == PaymentMode.Credit && Entity.CustomerId is null)
            problems.Add("A credit needs a customer - pick the customer's bill.");

        // Only a first save is stamped with the signed-in user's open shift - an
        // already-posted return leaves its shift untouched.
        if (problems.Count == 0 && Entity.Id == 0)
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // A user with no open shift leaves CounterShiftId null rather than failing the save.
            Entity.CounterShiftId = (await CounterShifts.ShiftForAsync(db, SignedInUser, Entity.LocationId, false))
                .Shift?.Id;
        }

        if (problems.Count > 0)
        {
            // At most four problems are shown, joined into one message.
            ShowError(string.Join(" ", problems.Take(4)));
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(SalesReturn entity)
    {
        base.PrepareForSave(entity);
        // The time of day is dropped so the return is kept by date alone.
        entity.DocumentDate = entity.DocumentDate.Date;
        PosTotals.Recalculate(entity);
    }

    protected override async Task AfterSavedAsync(SalesReturn entity, bool wasEditing)
    {
        await using var context = await DbFactory.CreateDbContextAsync();

        // Stock is posted only after the save, so the entity has its Id before the ledger and the
        // books refer to it.
        await StockLedger.PostAsync(context, entity);
        await LoadStockAsync();
        await PostToBooksAsync("return", entity.Id);
    }

    protected override IQueryable<SalesReturn> ApplySearch(IQueryable<SalesReturn> query, string text)
    {
        string pattern = LikePattern(text);

        return query.Where(r =>
            EF.Functions.Like(r.SerialNumber, pattern)
            || EF.Functions.Like(r.CustomerName, pattern!)
            || EF.Functions.Like(r.Reason, pattern)
            || EF.Functions.Like(r.SaleBill!.SerialNumber, pattern!));
    }
    
    protected override IQueryable<SalesReturn> Query(PointOfSaleDbContext context)
        => context.SalesReturns
                .Include(r => r.Customer)
                .Include(r => r.SaleBill)
                .Include(r => r.Location)
                .Include(r => r.Lines.OrderBy(l => l.SortOrder))
                .OrderByDescending(r => r.DocumentDate).ThenByDescending(r => r.Id);

    protected override SalesReturn Clone(SalesReturn s)
    {
        SalesReturn c = new()
        {
            SaleBillId = s.SaleBillId,
            CustomerId = s.CustomerId,
            CustomerName = s.CustomerName,
            Reason = s.Reason,
            RefundMode = s.RefundMode,
            // Same shift as the original.
            CounterShiftId = s.CounterShiftId,
            Lines = [.. s.Lines.OrderBy(l => l.SortOrder).Select(l =>
            {
                SalesReturnLine copy = CopyLine(l);
                // The copied line keeps the original's SalesReturnId.
                copy.SalesReturnId = l.SalesReturnId;
                return copy;
            })],
        };
        CopyHeader(s, c);
        return c;
    }

    /// <summary>
    /// The fingerprint covers every editable header field and the lines, so a change to any of them
    /// shows the document as changed.
    /// </summary>
    protected override string Fingerprint(SalesReturn e) => string.Join('|',
        HeaderPrint(e), e.SaleBillId, e.CustomerName, e.Reason, e.RefundMode,
        LinesPrint(e.Lines));

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = [
        Col("Return No", e => e.SerialNumber),
        Col("Date", e => e.DocumentDate),
        Col("Bill", e => e.SaleBill?.SerialNumber),
        Col("Customer", e => e.PartyName),
        Col("Location", e => e.Location?.Name),
        Col("Reason", e => e.Reason),
        Col("Items", e => e.Lines.Count),
        Col("Refund", e => e.TotalAmount),
        Col("By", e => PosTotals.Label(e.RefundMode)),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];
}
