using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Read-only book reports, computed on the fly from the documents.
/// </summary>
public static partial class PosBooks
{
    /// <summary>
    /// Salesman-wise net sales for <paramref name="from"/>..<paramref name="to"/> (inclusive of both
    /// dates): invoice sub-totals less sales-return sub-totals. Only bills with a salesman are counted;
    /// returns with no link to their source bill are left out.
    /// </summary>
    public static async Task<List<StaffSales>> SalesByStaffAsync(PointOfSaleDbContext context, DateTime from, DateTime to, decimal incentivePercent, CancellationToken cancellationToken = default)
    {
        // The end date is made exclusive at midnight of the following day so bills timed late on
        // the last day still count. For example, a range ending on the 5th takes documents before
        // 00:00 on the 6th.
        var next = to.Date.AddDays(1);

        var bills = await context.SaleBills.AsNoTracking()
            .Where(b => b.DocumentDate >= from.Date && b.DocumentDate < next && (b.SalesPersonEmployeeId != null || (b.SalesPerson != null && b.SalesPerson != "")))
            .Select(b => new { b.SalesPersonEmployeeId, b.SalesPerson, b.SubTotal })
            .ToListAsync(cancellationToken);
        // Returns are attributed to the salesman of their linked bill, not their own, and are
        // filtered by the return's date, so the linked bill may fall outside the range.
        var returns = await context.SalesReturns.AsNoTracking()
            .Where(r => r.DocumentDate >= from.Date && r.DocumentDate < next && r.SaleBillId != null)
            .Select(r => new { SalesPersonEmployeeId = r.SaleBill!.SalesPersonEmployeeId, SalesPerson = r.SaleBill!.SalesPerson, r.SubTotal })
            .ToListAsync(cancellationToken);

        // Returns are matched to a group by the same key as bills, so a return is counted only
        // when its salesman also has a bill in the range; returns for other salesmen are dropped.
        // Net sales are ordered highest first, with ties broken by name.
        return bills
            .GroupBy(b => StaffKey(b.SalesPersonEmployeeId, b.SalesPerson))
            .Select(g => new StaffSales(
                g.First().SalesPersonEmployeeId,
                SalesmanName(g.First().SalesPersonEmployeeId, g.First().SalesPerson),
                g.Count(),
                g.Sum(b => b.SubTotal),
                returns.Where(r => StaffKey(r.SalesPersonEmployeeId, r.SalesPerson) == g.Key).Sum(r => r.SubTotal),
                incentivePercent))
            .OrderByDescending(s => s.NetSales)
            .ThenBy(s => s.Name)
            .ToList();
    }

    /// <summary>The name a sales person is listed under: the name on the bill, else the employee's number.</summary>
    private static string SalesmanName(int? employeeId, string name) =>
        !string.IsNullOrWhiteSpace(name) ? name.Trim() : employeeId is { } id ? $"Employee #{id}" : string.Empty;
}
