/*
 * Builds the point-of-sale dashboard snapshot from three sources: sale bills for the current and
 * previous month, customer and supplier balances, and per-product stock insights. Bills are loaded
 * once and then split in memory into today, this month and last month. The stock insights are
 * loaded once and feed the stock card, the re-order note and the non-moving note. Cards always
 * appear, while every note except the month-pace note appears only when it has something to
 * report.
 */
using Best.Dashboard;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// The point-of-sale dashboard tile. Built straight off the bills, the party
/// balances and the stock position.
/// </summary>
public static class PosSnapshot
{
    /// <summary>The headline numbers and the alerts worth acting on now.</summary>
    public static async Task<ModuleSnapshot> BuildAsync(
        PointOfSaleDbContext context,
        DateTime today,
        CancellationToken cancellationToken = default)
    {
        // Dropping the time of day means the bill filters below compare whole dates. For example,
        // on the 17th, monthStart is the 1st of this month and lastStart is the 1st of the month
        // before.
        today = today.Date;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var lastStart = monthStart.AddMonths(-1);

        // One query covers both months, so the later sums never go back to the database. Only the
        // date and total are projected, which keeps the list small.
        var bills = await context.SaleBills.AsNoTracking()
            .Where(b => b.DocumentDate >= lastStart && b.DocumentDate <= today)
            .Select(b => new { b.DocumentDate, b.TotalAmount })
            .ToListAsync(cancellationToken);

        // Only bills whose DocumentDate equals today's date exactly are counted here.
        var todaySales = bills.Where(b => b.DocumentDate == today).Sum(b => b.TotalAmount);
        var todayBills = bills.Count(b => b.DocumentDate == today);
        var monthSales = bills.Where(b => b.DocumentDate >= monthStart).Sum(b => b.TotalAmount);
        var lastMonthSales = bills.Where(b => b.DocumentDate < monthStart).Sum(b => b.TotalAmount);
        var monthPace = ModuleSnapshot.MonthProjection(monthSales, today);

        var receivables = await PosBooks.CustomerBalancesAsync(context, null, cancellationToken);
        // Only positive balances count as dues, so parties in credit or at zero add nothing to the
        // card totals or counts.
        var customerDues = receivables.Where(b => b.Outstanding > 0).ToList();
        var payables = await PosBooks.SupplierBalancesAsync(context, null, cancellationToken);
        var supplierDues = payables.Where(b => b.Outstanding > 0).ToList();

        var insights = await StockInsights.BuildAsync(context, today);

        var cards = new List<SnapshotCard>
        {
            new("Sales today", ModuleSnapshot.Money(todaySales), $"{todayBills} bill(s)", SnapshotTone.Good, "/point-of-sale/sale-bills", icon: "sale"),
            new("Sales this month", ModuleSnapshot.Money(monthSales), $"last month {ModuleSnapshot.Money(lastMonthSales)}", SnapshotTone.Plain, "/point-of-sale/sale-bills", icon: "invoice"),
            new(
                "Owed by customers",
                ModuleSnapshot.Money(customerDues.Sum(b => b.Outstanding)),
                $"{customerDues.Count} customer(s)",
                customerDues.Count > 0 ? SnapshotTone.Warn : SnapshotTone.Good,
                "/point-of-sale/outstanding",
                icon: "money_in"),
            new(
                "Owed to suppliers",
                ModuleSnapshot.Money(supplierDues.Sum(b => b.Outstanding)),
                $"{supplierDues.Count} supplier(s)",
                SnapshotTone.Plain,
                "/point-of-sale/outstanding",
                icon: "money_out"),
            new(
                "Stock at cost",
                ModuleSnapshot.Money(insights.Sum(i => i.StockValue)),
                $"{insights.Count(i => i.OnHand > 0)} product(s) in stock",
                SnapshotTone.Plain,
                "/point-of-sale/stock-status",
                icon: "category"),
        };

        var notes = new List<SnapshotNote>();
        notes.Add(new SnapshotNote(
            $"At this pace the month will close at about {ModuleSnapshot.Money(monthPace)} of sales" +
            (ModuleSnapshot.Against(monthPace, lastMonthSales, "last month") is { } pace ? $" - {pace}." : "."),
            monthPace >= lastMonthSales ? SnapshotTone.Good : SnapshotTone.Warn,
            "/point-of-sale/sales-by-staff"));

        // The re-order cost is each flagged product's suggested quantity times its cost price,
        // summed.
        var reorder = insights.Where(i => i.Reorder).ToList();
        if (reorder.Count > 0)
        {
            notes.Add(new SnapshotNote(
                $"{reorder.Count} product(s) to re-order - about {ModuleSnapshot.Money(reorder.Sum(i => i.SuggestedOrder * i.Product.CostPrice))} at cost.",
                SnapshotTone.Warn,
                "/point-of-sale/stock-movement"));
        }

        // The list includes batches that have already expired, so they are subtracted for the
        // "expire within" count. For example, 5 entries with 2 expired read "3 batch(es) expire
        // within 30 days, 2 already expired".
        var expiring = await StockInsights.ExpiringAsync(context, today, 30);
        var expired = expiring.Where(e => e.Expired).ToList();
        if (expiring.Count > 0)
        {
            notes.Add(new SnapshotNote(
                $"{expiring.Count - expired.Count} batch(es) expire within 30 days" +
                $"{(expired.Count > 0 ? $", {expired.Count} already expired" : string.Empty)} - stock worth {ModuleSnapshot.Money(expiring.Sum(e => e.Value))}.",
                expired.Count > 0 ? SnapshotTone.Bad : SnapshotTone.Warn,
                "/point-of-sale/stock-movement"));
        }

        // A non-moving product with nothing on hand holds no stock, so it is left out.
        var nonMoving = insights.Where(i => i.Movement == MovementClass.NonMoving && i.OnHand > 0).ToList();
        if (nonMoving.Count > 0)
        {
            notes.Add(new SnapshotNote(
                $"{nonMoving.Count} product(s) are not moving - {ModuleSnapshot.Money(nonMoving.Sum(i => i.StockValue))} of stock holding the rack.",
                SnapshotTone.Plain,
                "/point-of-sale/stock-movement"));
        }

        // Only orders in the Open, Picking or Picked status count as waiting.
        var openOrders = await context.SalesOrders.AsNoTracking()
            .CountAsync(o => o.Status == SalesOrderStatus.Open
                || o.Status == SalesOrderStatus.Picking
                || o.Status == SalesOrderStatus.Picked, cancellationToken);
        if (openOrders > 0)
        {
            notes.Add(new SnapshotNote(
                $"{openOrders} sales order(s) waiting to be picked or invoiced.",
                SnapshotTone.Plain,
                "/point-of-sale/sales-orders"));
        }

        // The pace note always comes first, followed by whichever stock and order notes applied,
        // in the order they were added.
        return new ModuleSnapshot("Point Of Sale", today, cards, notes);
    }
}
