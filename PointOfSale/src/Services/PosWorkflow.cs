using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using Best.Core.Entry;

namespace PointOfSale.Services;

/// The life of a document - what it must have before it is saved, and what
/// happens to the order and the stock when it moves on.
public static class PosWorkflow
{
    /// The lines of any document, normal or reversal: a product and a quantity
    /// are what make a line a line. With <paramref name="signed"/> a quantity
    /// may be below zero, only not zero; <paramref name="needsRate"/> false
    /// skips the check on the rate.
    public static List<string> LineProblems(PosDocument document, bool signed = false, bool needsRate = true)
    {
        var problems = new List<string>();
        if (document.LocationId <= 0)
            problems.Add("Pick the stock location.");
        var lines = document.AllLines;
        if (lines.Count == 0)
            problems.Add("Add at least one product line.");
        if (lines.Any(l => l.ProductId <= 0))
            problems.Add("Pick the product on every line (or remove the empty line).");
        if (lines.Any(l => l.ProductId > 0 && (signed ? l.Quantity == 0 : l.Quantity <= 0)))
            problems.Add(signed
                ? "Give every line a quantity (minus to take stock off)."
                : "Give every line a quantity above zero.");
        if (needsRate && lines.Any(l => l.ProductId > 0 && l.Rate < 0))
            problems.Add("A rate cannot be negative.");
        return problems;
    }

    /// A sale bill - its lines, and the payment held on it. A credit sale needs
    /// the customer, a salary sale needs the employee, and the amount received
    /// is never below zero.
    public static List<string> BillProblems(SaleBill bill)
    {
        var problems = LineProblems(bill);
        if (bill.PaymentMode == PaymentMode.Credit && bill.CustomerId == null)
            problems.Add("A credit bill needs a customer - pick one (or + to add).");
        if (bill.PaymentMode == PaymentMode.Salary && bill.StaffEmployeeId == null)
            problems.Add("A bill paid from salary needs the employee who bought - pick one under Staff buyer.");
        if (bill.AmountReceived < 0)
            problems.Add("The amount received cannot be negative.");
        return problems;
    }

    /// <summary>What may be put on a supplier's bill for items come back: the
    ///     lines and the supplier first; against an inward, the inward must
    ///     exist and be the supplier's, and no product goes back more than the
    ///     inward took in, less what other returns against it already took
    ///     back; last, the stock at the location must cover it.</summary>
    public static async Task<List<string>> SupplierReturnProblemsAsync(PointOfSaleDbContext context, SupplierReturn back)
    {
        // Lines are checked first: with a quantity not above zero or an empty product, the inward
        // and stock checks below would compare numbers that mean nothing.
        var problems = LineProblems(back, signed: false, needsRate: true);
        if (back.SupplierId <= 0)
            problems.Insert(0, "Pick the supplier.");
        // Any problem with the lines or the supplier ends the check here, so the inward and stock
        // are only queried for a return that could otherwise be saved.
        if (problems.Count > 0)
            return problems;

        // Product quantities summed across lines, so two lines of the same product count as one
        // total against the inward and the stock.
        var wanted = StockLedger.Wanted(back.Lines);

        if (back.StockInwardId is { } inwardId)
        {
            var inward = await context.StockInwards.AsNoTracking()
                .Where(i => i.Id == inwardId)
                .Select(i => new { i.SerialNumber, i.SupplierId })
                .FirstOrDefaultAsync();
            if (inward == null)
                problems.Add("That stock inward does not exist any more - pick another, or leave Against inward empty.");
            else if (inward.SupplierId != back.SupplierId)
                problems.Add($"Inward {inward.SerialNumber} is not from this supplier - pick one of the supplier's inwards, or leave Against inward empty.");
            else
            {
                // Against an inward a product goes back at most what the inward
                // took in, less what other returns against it already sent back.
                var inLines = await context.StockInwardLines.AsNoTracking()
                    .Where(l => l.StockInwardId == inwardId)
                    .Select(l => new { l.ProductId, l.Quantity })
                    .ToListAsync();
                var taken = inLines
                    .GroupBy(l => l.ProductId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

                // This return's own saved lines are left out, so editing a saved return does not
                // count its old quantities twice. A new return (Id 0) matches nothing here and
                // takes every saved return against the inward.
                var backedAlready = await context.SupplierReturnLines.AsNoTracking()
                    .Where(l => l.SupplierReturn!.StockInwardId == inwardId
                        && l.SupplierReturnId != back.Id)
                    .Select(l => new { l.ProductId, l.Quantity })
                    .ToListAsync();
                var sentBack = backedAlready
                    .GroupBy(l => l.ProductId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

                var ids = wanted.Keys.ToList();
                var products = await context.Products.AsNoTracking()
                    .Where(p => ids.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id);
                foreach (var (productId, qty) in wanted)
                {
                    // A product the inward never took in has nothing left. For example, 10 in, 4
                    // already back and 7 asked for leaves 6, so it is refused.
                    var left = taken.GetValueOrDefault(productId) - sentBack.GetValueOrDefault(productId);
                    if (qty > left)
                        problems.Add($"{products.GetValueOrDefault(productId)?.Display ?? "A product"}: {StockLedger.Qty(qty)} returned, but inward {inward.SerialNumber} has only {StockLedger.Qty(Math.Max(0, left))} left to return.");
                }
            }
        }

        // Stock is checked only when the inward rules passed, so the user never gets a shortage
        // message for a return that is refused anyway.
        if (problems.Count == 0)
            problems.AddRange(await StockLedger.ShortagesAsync(context, back.LocationId, wanted,
                StockMovementKind.SupplierReturn, back.Id, null));
        return problems;
    }

    /// <summary>The money together with the payer: only a salary bill keeps
    ///     an employee and takes nothing in; a credit bill takes in at most
    ///     the total; everything else settles in full when nothing (or more
    ///     than the total) is entered.</summary>
    public static void SettlePayment(SaleBill bill)
    {
        // Only a salary bill keeps an employee; a bill switched from salary to another mode drops
        // the one it had.
        if (bill.PaymentMode != PaymentMode.Salary)
            bill.StaffEmployeeId = null;
        if (bill.PaymentMode == PaymentMode.Salary)
            bill.AmountReceived = 0;
        else if (bill.PaymentMode == PaymentMode.Credit)
            bill.AmountReceived = Math.Min(bill.AmountReceived, bill.TotalAmount);
        else if (bill.AmountReceived <= 0 || bill.AmountReceived > bill.TotalAmount)
            bill.AmountReceived = bill.TotalAmount;
    }

    /// Open an order: the picking list is cut - a serial number and the date -
    /// and the order moves to <c>Picking</c> until it is marked picked. No
    /// stock moves yet. Refused if what is wanted is not in stock.
    public static async Task<string?> CreatePickingListAsync(PointOfSaleDbContext context, int orderId, DateTime today)
    {
        var order = await context.SalesOrders.Include(o => o.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null)
            return "That sales order does not exist any more.";
        if (order.Status != SalesOrderStatus.Open)
            return $"Order {order.SerialNumber} is {PosTotals.Label(order.Status).ToLowerInvariant()} - a picking list is made from an open order.";
        // No movement kind or document is excluded, and the order's id is passed, so the order is
        // checked against stock as it stands without its own demand.
        var shortages = await StockLedger.ShortagesAsync(context, order.LocationId, StockLedger.Wanted(order.Lines),
            null, 0, order.Id);
        if (shortages.Count > 0)
            return "Not enough stock to pick: " + string.Join(" ", shortages);

        // The pick number is drawn before the save; if the save fails, that serial may already
        // have been used up.
        order.PickNumber = await SerialNumbers.NextAsync(context, "PickingList", "PK");
        order.PickListDate = today;
        order.Status = SalesOrderStatus.Picking;
        // A line without a bin takes the bin of its product.
        foreach (var line in order.Lines)
            line.BinId ??= line.Product?.BinId;
        await context.SaveChangesAsync();
        return null;
    }

    /// Mark the picking list picked - every line - by the named user. The
    /// order stays <c>Picked</c> until it is invoiced.
    public static async Task<string?> MarkAllPickedAsync(PointOfSaleDbContext context, int orderId, string? user, DateTime today)
    {
        var order = await context.SalesOrders.FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null || order.Status != SalesOrderStatus.Picking)
            return "Only an order with a picking list out can be marked as picked.";
        order.Status = SalesOrderStatus.Picked;
        order.PickedOn = today;
        order.PickedBy = user;
        await context.SaveChangesAsync();
        return null;
    }

    /// Cancel an open picking list: the list goes, the order reopens. Nothing
    /// was posted, so there is nothing to reverse.
    public static async Task<string?> CancelPickingAsync(PointOfSaleDbContext context, int orderId)
    {
        var order = await context.SalesOrders.FirstOrDefaultAsync(o => o.Id == orderId);
        // A list that is already picked can still be cancelled; both states go back to Open.
        if (order == null || (order.Status != SalesOrderStatus.Picking && order.Status != SalesOrderStatus.Picked))
            return "There is no picking list to cancel on this order.";
        order.Status = SalesOrderStatus.Open;
        order.PickNumber = null;
        // Both dates are cleared, so a later picking list starts with nothing from this one.
        order.PickListDate = order.PickedOn = null;
        order.PickedBy = null;
        await context.SaveChangesAsync();
        return null;
    }

    /// Cancel an order that is still on paper.
    public static async Task<string?> CancelOrderAsync(PointOfSaleDbContext context, int orderId)
    {
        var order = await context.SalesOrders.FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null || !order.IsLive)
            return "Only an order that is not yet invoiced can be cancelled.";
        order.Status = SalesOrderStatus.Cancelled;
        await context.SaveChangesAsync();
        return null;
    }

    /// Invoice an order: a sale bill is made from it (against it, so the order
    /// reads Invoiced with the bill's number), and the bill is posted to
    /// stock. No invoicing against a shortage.
    public static async Task<(SaleBill? Bill, string? Error)> InvoiceOrderAsync(PointOfSaleDbContext context, int orderId, string user, DateTime today)
    {
        var order = await context.SalesOrders.Include(o => o.Lines).Include(o => o.Customer)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null)
            return (null, "That sales order does not exist any more.");
        if (order.Status != SalesOrderStatus.Picked)
            return (null, $"Order {order.SerialNumber} is {PosTotals.Label(order.Status).ToLowerInvariant()} - it is invoiced once everything is picked.");

        // Stock is checked again at invoicing, because it may have moved between picking and now.
        var shortages = await StockLedger.ShortagesAsync(context, order.LocationId, StockLedger.Wanted(order.Lines),
            null, 0, order.Id);
        if (shortages.Count > 0)
            return (null, "Not enough stock to invoice: " + string.Join(" ", shortages));

        // The bill's series and prefix are the branch's, from the branch of
        // the office the order was taken at.
        var office = await context.StockLocations.AsNoTracking().FirstOrDefaultAsync(l => l.Id == order.LocationId);
        // A common yard, or a location without a branch, gives no branch, and Series then falls
        // back to the default SaleBill series and the SB prefix.
        var branch = office is { IsCommonYard: false } && office.BranchId is { } officeBranch
            ? await context.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == officeBranch)
            : null;
        var (series, prefix) = PosBranches.Series(branch, nameof(SaleBill), "SB");

        var bill = new SaleBill
        {
            DocumentDate = today,
            LocationId = order.LocationId,
            CustomerId = order.CustomerId,
            CustomerName = order.Customer?.Name,
            CustomerPhone = order.Customer?.Phone,
            CustomerGstin = order.Customer?.Gstin,
            InterState = order.InterState,
            TaxInclusive = order.TaxInclusive,
            SalesPerson = order.SalesPerson,
            SalesPersonEmployeeId = order.SalesPersonEmployeeId,
            PaymentMode = PaymentMode.Credit,
            SalesOrderId = order.Id,
            Notes = "Against order " + order.SerialNumber
                + (order.CustomerPoNo is { Length: > 0 } po ? ", PO " + po : string.Empty),
            CreatedUtc = DateTime.UtcNow,
            CreatedBy = user,
            SerialNumber = await SerialNumbers.NextAsync(context, series, prefix),
            Lines = order.Lines.OrderBy(l => l.SortOrder).Select(l => new SaleBillLine
            {
                ProductId = l.ProductId,
                Description = l.Description,
                Quantity = l.Quantity,
                Rate = l.Rate,
                DiscountPercent = l.DiscountPercent,
                GstPercent = l.GstPercent,
                BinId = l.BinId,
                BatchNo = l.BatchNo
            }).ToList()
        };
        // Totals must be worked out before the first save so the saved bill carries them.
        PosTotals.Recalculate(bill, roundToRupee: true);
        context.SaleBills.Add(bill);
        // The bill is saved on its own first so it has an Id for the order to point at.
        await context.SaveChangesAsync();

        order.Status = SalesOrderStatus.Invoiced;
        order.SaleBillId = bill.Id;
        order.SaleBillNumber = bill.SerialNumber;
        // The customer is put on the bill after the save, before posting to stock.
        bill.Customer = order.Customer;
        // The order's new status and bill link are only set in memory here; it rests on PostAsync
        // to save them with the stock movement.
        await StockLedger.PostAsync(context, bill);
        return (bill, null);
    }
}
