/*
 * Builds a day book: for a date range it totals purchase bills, invoices, receipts and project
 * expenses other than supplier payments per calendar day, one grouped database query per source.
 * The four totals are merged into one row per active date, in date order, with zero where a source
 * had nothing that day.
 */
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

public static class DayBookReport
{
    /// <summary>
    /// Shared projection shape so all four grouped queries can go through SumByDate.
    /// </summary>
    private sealed record DaySum(DateTime Date, decimal Amount);

    public static async Task<List<DayBookRow>> LoadAsync(ContractingDbContext context, DateTime from, DateTime to)
    {
        // Both bounds are cut to midnight; the end is the next day's midnight, so the whole last day counts.
        DateTime start = from.Date;
        // For example, 3 Jan 14:00 to 5 Jan 09:00 gives 3 Jan 00:00 up to, but not including, 6
        // Jan 00:00.
        DateTime end = to.Date.AddDays(1);

        Dictionary<DateTime, decimal> bills = await SumByDate(context.PurchaseBills
            .Where(b => b.BillDate >= start && b.BillDate < end)
            .GroupBy(b => b.BillDate.Date)
            .Select(g => new DaySum(g.Key, g.Sum(b => b.Amount))));

        Dictionary<DateTime, decimal> sales = await SumByDate(context.Invoices
            .Where(i => i.InvoiceDate >= start && i.InvoiceDate < end)
            .GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new DaySum(g.Key, g.Sum(i => i.TotalAmount))));

        Dictionary<DateTime, decimal> receipts = await SumByDate(context.Receipts
            .Where(r => r.ReceiptDate >= start && r.ReceiptDate < end)
            .GroupBy(r => r.ReceiptDate.Date)
            .Select(g => new DaySum(g.Key, g.Sum(r => r.Amount))));

        // Supplier payments are left out of the expense column.
        Dictionary<DateTime, decimal> expenses = await SumByDate(context.ProjectExpenses
            .Where(e => e.ExpenseType != ExpenseType.SupplierPayment && e.ExpenseDate >= start && e.ExpenseDate < end)
            .GroupBy(e => e.ExpenseDate.Date)
            .Select(g => new DaySum(g.Key, g.Sum(e => e.Amount))));

        // Days with no entries in any source get no row.
        List<DateTime> allDates = bills.Keys
            .Union(sales.Keys)
            .Union(receipts.Keys)
            .Union(expenses.Keys)
            .OrderBy(d => d)
            .ToList();

        // A date absent from one source's dictionary yields 0 for that column.
        return allDates.Select(d => new DayBookRow(
            d,
            bills.GetValueOrDefault(d),
            sales.GetValueOrDefault(d),
            receipts.GetValueOrDefault(d),
            expenses.GetValueOrDefault(d))).ToList();
    }

    private static async Task<Dictionary<DateTime, decimal>> SumByDate(IQueryable<DaySum> grouped)
    {
        List<DaySum> rows = await grouped.ToListAsync();
        // Grouping gives one row per day; ToDictionary would throw on a repeated date.
        return rows.ToDictionary(r => r.Date.Date, r => r.Amount);
    }
}
