using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>POS customer and salesman-sales queries — distinct slices of the
/// sales/collection documents. Each POS source is read separately
/// via its AsNoTracking DbContext and joined in memory.</summary>
public static partial class PosBooks
{
    /// <summary>Billed and settled per customer, or for a single customer
    /// id. POS <b>sale bills, sales returns and collections</b> only. A sale's cash
    /// <c>AmountReceived</c> and what payroll recovered from salary net off in the same row; a
    /// return refunds its full <c>TotalAmount</c>. Balance = amount to pay − amount received.</summary>
    public static async Task<List<PosPartyBalance>> CustomerBalancesAsync(
        PointOfSaleDbContext context, int? customerId = null, CancellationToken cancellationToken = default)
    {
        // Bills taken from salary are left out (they are owed by the staff member through payroll),
        // and bills with no customer cannot be assigned to anyone.
        var bills =
            await context.SaleBills.AsNoTracking()
                .Where(b => b.CustomerId != null
                    && b.PaymentMode != PaymentMode.Salary
                    && (customerId == null || b.CustomerId == customerId))
                .Select(b => new { Id = b.CustomerId!.Value, b.TotalAmount, b.AmountReceived, b.RecoveredFromSalary })
                .ToListAsync(cancellationToken);

        // Only returns kept as credit affect the balance. Returns refunded another way are left
        // out.
        var returns =
            await context.SalesReturns.AsNoTracking()
                .Where(r => r.CustomerId != null && r.RefundMode == PaymentMode.Credit
                    && (customerId == null || r.CustomerId == customerId))
                .Select(r => new { Id = r.CustomerId!.Value, r.TotalAmount })
                .ToListAsync(cancellationToken);

        var collections =
            await context.Collections.AsNoTracking()
                .Where(c => (customerId == null || c.CustomerId == customerId))
                .Select(c => new { Id = c.CustomerId, c.Amount })
                .ToListAsync(cancellationToken);

        // Only customers with at least one bill, return or collection are looked up. A customer
        // with no documents gets no row.
        HashSet<int> ids = bills.Select(b => b.Id)
            .Concat(returns.Select(r => r.Id))
            .Concat(collections.Select(c => c.Id))
            .ToHashSet();

        // The customer filter runs in SQL. The per-customer sums then run in memory over the three
        // lists loaded above.
        return (await context.Customers.AsNoTracking()
                .Where(c => ids.Contains(c.Id))
                .ToListAsync(cancellationToken))
            .OrderBy(p => p.Name)
            .Select(p =>
            {
                int cid = p.Id;
                decimal billsTotal = bills.Where(b => b.Id == cid).Sum(b => b.TotalAmount);
                decimal returnsTotal = returns.Where(r => r.Id == cid).Sum(r => r.TotalAmount);
                decimal received = bills.Where(b => b.Id == cid).Sum(b => b.AmountReceived + b.RecoveredFromSalary);
                decimal paid = collections.Where(c => c.Id == cid).Sum(c => c.Amount);
                // Returns, collections and salary recoveries all reduce what the customer owes.
                // Example: bills 1000 with 200 received, a 100 return and a 300 collection give
                // 1000 − 100 − 200 − 300 = 400.
                return new PosPartyBalance(p.Id, p.Name, p.Phone, billsTotal, returnsTotal + received + paid);
            })
            .ToList();
    }

#if OTHER_VERSION // salesmen kept as staff records with pictures: another version; the build uses SalesByStaffAsync (PosBooks.SalesByStaff)
    /// <summary>Per-salesman summary over the range, money read from the single
    /// canonical SaleBill source. Bill TotalAmount is the impact total (cash row also
    /// +AmountReceived, credit row Amount=0). Incentive = SalesValue × % (display
    /// estimate, recomputed live from the entered percent).</summary>
    public static async Task<List<StaffSales>> GetSalesmanSummaryAsync(
        PointOfSaleDbContext context, DateTime from, DateTime to,
        decimal incentivePercent, CancellationToken cancellationToken = default)
    {
        // The range includes from and excludes to, so adjacent ranges never count a bill twice.
        var bills = await context.SaleBills.AsNoTracking()
            .Where(b => b.SalesmanId != null && b.Date >= from && b.Date < to)
            .Select(b => new { b.SalesmanId, b.CustomerName, b.TotalAmount })
            .ToListAsync(cancellationToken);

        List<AppPictureLink> links = await LoadPictureLinksAsync(
            context, ["Staff"], cancellationToken);

        var staff = (await context.Staff.AsNoTracking()
                .ToListAsync(cancellationToken))
            .Cast<SerialEntity>()
            .AttachSystemPictures(links)
            .OfType<PosStaff>()
            .ToList();

        // Every staff member gets a row, including those with no bills in the range, whose figures
        // are zero.
        return staff.Select(p =>
            {
                var mine = bills.Where(x => x.SalesmanId == p.Id).ToList();
                decimal totalSales = mine.Sum(x => x.TotalAmount);
                // A null customer name is counted as an empty name, so all unnamed bills add one
                // customer at most.
                HashSet<string> custs = mine.Select(x => (x.CustomerName ?? "")).ToHashSet();
                // Example: sales of 5000 at 2.5 percent give an incentive of 125.
                return new StaffSales(p.Id, p.Name ?? "", p.Type ?? "", p.Picture,
                    mine.Count, custs.Count, totalSales, totalSales * incentivePercent / 100m);
            })
            .OrderByDescending(s => s.SalesValue)
            .ToList();
    }
#endif
}
