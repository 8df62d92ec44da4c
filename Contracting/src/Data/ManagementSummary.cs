using System.Runtime.CompilerServices;
using Contracting.Models;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;

namespace Contracting.Data;

// Data loader behind the Management Summary page: everything it shows as of an "on" date.
// Receivables come from ReceivablesReport with customers with no open balance left out; payables are the
// supplier ledger per supplier built from purchase bills and expense payments. The raw rows are loaded once
// and reused for the buckets, the top customers and the suppliers, then the period totals come straight off
// the receipt, invoice and expense tables.
public static class ManagementSummary
{
    // A loaded summary is held for a few minutes so the management-summary view opens right away without
    // re-running the whole ageing load on every visit.
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(3);

    static readonly MemoryCache cache = new(new MemoryCacheOptions());
    static readonly ConditionalWeakTable<Microsoft.EntityFrameworkCore.Infrastructure.IDbContextOptions, string> optionIds = new();

    // Returns the loaded summary for this user and date from the cache, loading it on the first request.
    // The key includes the DbContext options instance, so each login or tenant gets its own cached result.
    public static async Task<ManagementSummaryData> LoadCachedAsync(ContractingDbContext context, DateTime asOn)
    {
        // Each options instance gets a GUID once. The weak table drops the entry when the options
        // are collected, so a new options instance never reuses an old key.
        var optionId = optionIds.GetValue(context.GetService<Microsoft.EntityFrameworkCore.Infrastructure.IDbContextOptions>(), _ => Guid.NewGuid().ToString("N"));
        var key = TenantCache.Key($"{optionId}|{asOn.Date:yyyy-MM-dd}");
        // A cache hit returns the shared instance, so callers see the same object until it expires
        // after CacheFor.
        if (cache.TryGetValue(key, out ManagementSummaryData? cached) && cached != null) return cached;

        var result = await LoadAsync(context, asOn);
        // Two requests that both miss can each run LoadAsync, and the later Set replaces the
        // earlier result.
        cache.Set(key, result, CacheFor);
        return result;
    }

    // Clears every cached summary so the view opens fresh next time.
    public static void Invalidate() => cache.Clear();

    public static async Task<ManagementSummaryData> LoadAsync(ContractingDbContext context, DateTime asOn, int top = 5)
    {
        var day = asOn.Date;
        var monthStart = new DateTime(day.Year, day.Month, 1);                 // first of this month
        var lastMonthStart = monthStart.AddMonths(-1);                         // first of last month
        var yearStart = ManagementSummaryData.YearStart(day);                  // start of the current financial year
        // For an on date of 15 March, after is 16 March 00:00, so entries timed during the 15th
        // still count.
        var after = day.AddDays(1);                                            // exclusive upper bound keeps "on" inclusive

        // one raw load for receivables, reused for the grouping, the top parties and the credits
        var rows = await ReceivablesReport.LoadAsync(context, day);
        // Customers are counted only while their summed open rows are positive. The totals below
        // still use every row, so credits and zero rows count there.
        var customers = rows.Where(r => r.Outstanding > 0).GroupBy(r => r.CustomerId)
            .Select(g => new PartyBalance(g.First().Customer, g.Sum(r => r.Outstanding), g.Count())).ToList();
        var receivable = customers.OrderByDescending(p => p.Amount).ToList();

        // pay-to side: each purchase bill is owed to a supplier, each expense payment belongs to a supplier
        // (its own, or through its bill), so the supplier's raw ledger is built from those
        var bills = await context.PurchaseBills.AsNoTracking().Where(b => b.BillDate < after)
            .Select(b => new { b.Id, b.SupplierId, SupplierName = b.Supplier == null ? string.Empty : b.Supplier.Name, b.BillDate, b.Amount }).ToListAsync();
        var supplierOfBill = bills.ToDictionary(b => b.Id, b => b.SupplierId);
        var paymentRows = await context.ProjectExpenses.AsNoTracking()
            .Where(e => e.ExpenseDate < after && (e.SupplierId != null || e.PurchaseBillId != null))
            .Select(e => new { e.SupplierId, e.PurchaseBillId, e.ExpenseDate, e.Amount }).ToListAsync();
        var paymentsBySupplier = paymentRows
            .Select(e => new { SupplierId = e.SupplierId ?? (e.PurchaseBillId != null && supplierOfBill.TryGetValue(e.PurchaseBillId.Value, out var p) ? p : 0),
                               e.PurchaseBillId, e.ExpenseDate, e.Amount })
            .Where(e => e.SupplierId > 0).ToLookup(e => e.SupplierId);
        decimal payablesOpen = 0, payablesOver30 = 0, totalCredit = 0;
        int supplierCount = 0;
        var owed = new List<PartyBalance>();
        foreach (var supplier in bills.GroupBy(b => b.SupplierId))
        {
            var sa = Aging.Compute(supplier.Select(b => new AgingInvoice(b.Id, b.BillDate, b.Amount)),
                paymentsBySupplier[supplier.Key].Select(p => new AgingReceipt(p.PurchaseBillId, p.ExpenseDate, p.Amount)), day);
            // Credit is added for every supplier, including those with nothing outstanding, so
            // overpaid suppliers still show in payables credit.
            totalCredit += sa.Credit;
            // Suppliers with nothing owed are skipped, so they affect neither the open total nor
            // the owed list.
            if (sa.Outstanding <= 0) continue;
            payablesOpen += sa.Outstanding;
            // Anything older than 30 days counts here: the outstanding amount less what falls in
            // the 0 to 30 bucket.
            payablesOver30 += sa.Outstanding - sa.Bucket0To30;
            owed.Add(new(supplier.First().SupplierName, sa.Outstanding, 0));
        }
        // count the unpaid bills of each supplier still owed
        foreach (var supplier in bills.GroupBy(b => b.SupplierId).Where(g => owed.Any(o => o.Name == g.First().SupplierName)))
        {
            var unpaid = CountUnpaid(supplier.Select(b => new AgingInvoice(b.Id, b.BillDate, b.Amount)),
                paymentsBySupplier[supplier.Key].Select(p => new AgingReceipt(p.PurchaseBillId, p.ExpenseDate, p.Amount)), day);
            supplierCount += unpaid;
            var i = owed.FindIndex(o => o.Name == supplier.First().SupplierName);
            owed[i] = owed[i] with { Count = unpaid };
        }

        // recent activity
        var recent = await context.Receipts.AsNoTracking().Where(r => r.ReceiptDate >= lastMonthStart.AddYears(-1) && r.ReceiptDate < after)
            .Select(r => new { r.ReceiptDate, r.Amount }).ToListAsync();
        var receiptsThisMonth = SumBetween(recent, r => r.ReceiptDate, r => r.Amount, monthStart, after);
        var receiptsLastMonth = SumBetween(recent, r => r.ReceiptDate, r => r.Amount, lastMonthStart, monthStart);
        var receiptsThisYear = SumBetween(recent, r => r.ReceiptDate, r => r.Amount, yearStart, after);

        // The invoice, expense, admin and advertising loads reach back a year before the
        // financial-year start, while the sums read only the current windows.
        var invoicedInvs = await context.Invoices.AsNoTracking().Where(i => i.InvoiceDate >= yearStart.AddYears(-1) && i.InvoiceDate < after)
            .Select(i => new { i.InvoiceDate, i.TotalAmount }).ToListAsync();
        var invoicedThisMonth = SumBetween(invoicedInvs, i => i.InvoiceDate, i => i.TotalAmount, monthStart, after);
        var invoicedThisYear = SumBetween(invoicedInvs, i => i.InvoiceDate, i => i.TotalAmount, yearStart, after);

        var spent = await context.ProjectExpenses.AsNoTracking().Where(e => e.ExpenseDate >= yearStart.AddYears(-1) && e.ExpenseDate < after)
            .Select(e => new { e.ExpenseDate, e.ExpenseType, e.Amount }).ToListAsync();
        var admin = await context.AdministrativeExpenses.AsNoTracking().Where(e => e.ExpenseDate >= yearStart.AddYears(-1) && e.ExpenseDate < after)
            .Select(e => new { e.ExpenseDate, e.Amount }).ToListAsync();
        var advertising = await context.AdvertisementExpenses.AsNoTracking().Where(e => e.ExpenseDate >= yearStart.AddYears(-1) && e.ExpenseDate < after)
            .Select(e => new { e.ExpenseDate, e.Amount }).ToListAsync();

        // This count is live and does not depend on the on date, unlike the dated figures above.
        var activeProjects = await context.Projects.CountAsync(p => p.Status == ProjectStatus.Active);
        var sentProposals = await context.Proposals.AsNoTracking().Where(p => p.Status == ProposalStatus.Sent).Select(p => p.Total).ToListAsync();

        return new ManagementSummaryData(AsOn: day,
            ReceivableOutstanding: rows.Sum(r => r.Outstanding),
            ReceivableOver90: rows.Sum(r => r.Days91To180 + r.Days180Plus),
            CustomersOwing: customers.Count,
            AdvancesHeld: rows.Sum(r => r.Credit),
            TopDebtors: receivable.Take(top).ToList(),
            PayablePending: payablesOpen,
            PayableOver30: payablesOver30,
            BillsPending: supplierCount,
            SuppliersOwed: owed.Count,
            SupplierAdvances: totalCredit,
            TopSuppliers: owed.OrderByDescending(o => o.Amount).Take(top).ToList(),
            IncomeThisMonth: receiptsThisMonth,
            IncomeLastMonth: receiptsLastMonth,
            IncomeThisYear: receiptsThisYear,
            BilledThisMonth: invoicedThisMonth,
            BilledThisYear: invoicedThisYear,
            ExpensesThisMonth: Breakdown(monthStart, after),
            ExpensesLastMonth: Breakdown(lastMonthStart, monthStart).Total,
            ExpensesThisYear: Breakdown(yearStart, after).Total,
            ActiveProjects: activeProjects,
            QuotesAwaiting: sentProposals.Count,
            QuotesAwaitingValue: sentProposals.Sum());

        // spending in the period by kind: project expenses, supplier payments, direct purchases, admin and advertising
        ExpenseBreakdown Breakdown(DateTime from, DateTime to) => new(
            SumBetween(spent.Where(e => e.ExpenseType == ExpenseType.ProjectExpense), e => e.ExpenseDate, e => e.Amount, from, to),
            SumBetween(spent.Where(e => e.ExpenseType == ExpenseType.SupplierPayment), e => e.ExpenseDate, e => e.Amount, from, to),
            SumBetween(spent.Where(e => e.ExpenseType == ExpenseType.DirectPurchase), e => e.ExpenseDate, e => e.Amount, from, to),
            SumBetween(admin, e => e.ExpenseDate, e => e.Amount, from, to),
            SumBetween(advertising, e => e.ExpenseDate, e => e.Amount, from, to));

        // number of a supplier's bills still unpaid on the day: payments settle their own bill first, and what
        // is left on account pays off the oldest bills
        static int CountUnpaid(IEnumerable<AgingInvoice> bills, IEnumerable<AgingReceipt> payments, DateTime day)
        {
            // Bills dated after the day are dropped first, so a payment tied to one of them falls
            // into the unallocated pool rather than being lost.
            var invoices = bills.Where(b => b.Date.Date <= day).OrderBy(b => b.Date.Date).ThenBy(b => b.InvoiceId).ToList();
            var invoiceBalance = invoices.ToDictionary(b => b.InvoiceId, b => b.Total);
            decimal unallocated = 0;
            // Payments after the day and zero or negative amounts are ignored. A payment tied to a
            // known bill reduces only that bill, up to its balance, before anything goes on
            // account.
            foreach (var p in payments.Where(p => p.Date.Date <= day && p.Amount > 0))
                if (p.InvoiceId is int id && invoiceBalance.TryGetValue(id, out var b))
                {
                    var take = Math.Min(b, p.Amount);
                    invoiceBalance[id] -= take;
                    unallocated += p.Amount - take;                                          // overpayment goes on account at once
                }
                else unallocated += p.Amount;                                                // not allocated, or allocated to a bill that is not there
            // Leftover on-account money clears bills oldest first, ordered by date and then id.
            // Example: bills of 100 and 50 with 120 unallocated leave the 100 at 0 and the 50 at
            // 30, so one bill counts as unpaid.
            foreach (var b in invoices) { var take = Math.Min(invoiceBalance[b.InvoiceId], unallocated); invoiceBalance[b.InvoiceId] -= take; unallocated -= take; }
            return invoiceBalance.Values.Count(v => v > 0);
        }
    }

    /// <summary>
    /// The from bound is inclusive and the to bound exclusive, so back-to-back windows never count
    /// a row twice. Example: lastMonthStart to monthStart, then monthStart to after.
    /// </summary>
    internal static decimal SumBetween<T>(IEnumerable<T> rows, Func<T, DateTime> date, Func<T, decimal> amount, DateTime from, DateTime to)
        => rows.Where(r => date(r) >= from && date(r) < to).Sum(amount);

}
