/*
 * Builds each customer's outstanding point-of-sale credit balance as of a given day. It loads
 * non-cash bills, credit-refunded returns and collections dated up to that day, then groups the
 * bills by customer. Each customer's bill payments, returns and collections become receipts that
 * Aging.Compute sets against that customer's bills. Customers with nothing outstanding are
 * dropped, and the rest are listed largest balance first.
 */
using Best.Core.Entry;
using Contracting.Data;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Receivables;

/// <summary>Point of Sale receivables &mdash; cash sales are settled at the till (payment mode 8);
/// everything else is on account, less returns and collections.</summary>
public sealed class PointOfSaleReceivables(IDbContextFactory<PointOfSaleDbContext> factory) : IReceivableSource
{
    private readonly IDbContextFactory<PointOfSaleDbContext> factory = factory;

    public string Module => "Point Of Sale";

    public async Task<List<ReceivableItem>> OwedAsync(DateTime asOn, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken);

        // Comparing with the next midnight counts every document dated on asOn, whatever its time;
        // asOn 5 March 14:00 gives next 6 March 00:00.
        var next = asOn.Date.AddDays(1);
        // Bills without a customer are skipped because they cannot be grouped by customer.
        var bills = await db.SaleBills.AsNoTracking()
            .Where(b => b.CustomerId != null && b.PaymentMode != PaymentMode.Cash && b.DocumentDate < next)
            .Select(b => new
            {
                b.Id,
                CustomerId = b.CustomerId!.Value,
                b.DocumentDate,
                Total = b.TotalAmount,
                Received = b.AmountReceived + b.RecoveredFromSalary
            })
            .ToListAsync(cancellationToken);
        // Only returns refunded on credit lower the balance; the receipt built from each return
        // below carries no bill id.
        var returns = await db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId != null && r.RefundMode == PaymentMode.Credit && r.DocumentDate < next)
            .Select(r => new { CustomerId = r.CustomerId!.Value, r.DocumentDate, Total = r.TotalAmount })
            .ToListAsync(cancellationToken);
        // Collections are not filtered by customer here; they are matched to each customer group
        // below, so collections from customers with no qualifying bill are ignored.
        var collections = await db.Collections.AsNoTracking()
            .Where(c => c.DocumentDate < next)
            .Select(c => new { c.CustomerId, c.SaleBillId, c.DocumentDate, c.Amount })
            .ToListAsync(cancellationToken);
        // Loads every customer, keyed by id, for the name and phone lookup below.
        var customers = await db.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, cancellationToken);

        return bills.GroupBy(b => b.CustomerId)
            .Select(group =>
            {
                // Amounts paid at the bill or recovered from salary for it are receipts against that
                // bill, so a part-paid bill ages only on what is left.
                var receipts = group.Where(b => b.Received > 0).Select(b => new AgingReceipt(b.Id, b.DocumentDate, b.Received))
                    .Concat(returns.Where(r => r.CustomerId == group.Key).Select(r => new AgingReceipt(null, r.DocumentDate, r.Total)))
                    .Concat(collections.Where(c => c.CustomerId == group.Key).Select(c => new AgingReceipt(c.SaleBillId, c.DocumentDate, c.Amount)));
                var aging = Aging.Compute(group.Select(b => new AgingInvoice(b.Id, b.DocumentDate, b.Total)), receipts, asOn);
                // An unknown id gives null, so the item is labelled "Customer" and has no phone.
                var party = customers.GetValueOrDefault(group.Key);
                return ReceivableItem.From(Module, party?.Name ?? "Customer", $"{group.Count()} bill(s)", party?.Phone, aging,
                    "/point-of-sale/outstanding");
            })
            .Where(r => r.Outstanding > 0)
            .OrderByDescending(r => r.Outstanding)
            .ToList();
    }
}
