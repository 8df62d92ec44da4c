using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>Shared accounts-receivable roll-up. Per project it combines the
/// invoices (<c>Invoice.InvoiceDate</c>) and the payments (<c>Receipts</c>,
/// <c>Receipt.ReceiptDate</c>) into invoiced / received / outstanding amounts
/// split by age.
///
/// By default only <c>Completed</c> projects are included; callers can turn
/// that off or restrict the report to one customer. The aging itself is done
/// in memory by <see cref="Aging.Compute"/>.</summary>
public static class ReceivablesReport
{
    /// <summary>Loads the aging rows of the selected projects, largest
    /// outstanding amount first.</summary>
    public static async Task<List<ReceivableRow>> LoadAsync(ContractingDbContext context, DateTime asOn,
        bool finishedOnly = true, int? customerId = null)
    {
        List<Project> projects = await context.Projects
            .AsNoTracking()
            .Include(p => p.Customer)
            .Where(p => !finishedOnly || p.Status == ProjectStatus.Completed)
            .Where(p => customerId == null || customerId <= 0 || (int?)p.CustomerId == customerId)
            .OrderBy(p => p.Id)
            .ToListAsync();
        // Returning early skips two queries that could match nothing.
        if (projects.Count == 0)
        {
            return new List<ReceivableRow>();
        }

        // These ids become an IN list in the invoice and receipt queries.
        List<int> ids = projects.Select(p => p.Id).ToList();

        // Every invoice/receipt of the selected projects in one query each,
        // ageing the whole set against asOn in memory.
        var invoices = (await context.Invoices.AsNoTracking()
            .Where(i => ids.Contains(i.ProjectId))
            .Select(i => new { i.Id, i.ProjectId, i.InvoiceDate, i.TotalAmount })
            .ToListAsync())
            .ToLookup(i => i.ProjectId, i => new AgingInvoice(i.Id, i.InvoiceDate, i.TotalAmount));
        // Receipts without a project are filtered out in the query, so ProjectId.Value below
        // cannot throw.
        var receipts = (await context.Receipts.AsNoTracking()
            .Where(r => r.ProjectId != null && ids.Contains(r.ProjectId.Value))
            .Select(r => new { r.ProjectId, r.InvoiceId, r.ReceiptDate, r.Amount })
            .ToListAsync())
            .ToLookup(r => r.ProjectId.Value, r => new AgingReceipt(r.InvoiceId, r.ReceiptDate, r.Amount));

        var rows = new List<ReceivableRow>();
        foreach (Project p in projects)
        {
            // A lookup gives an empty sequence for a missing key, so a project with receipts but
            // no invoices still ages. asOn.Date drops the time so ages count whole days.
            AgingResult aging = Aging.Compute(invoices[p.Id], receipts[p.Id], asOn.Date);
            // Projects with neither invoices nor receipts are left out, so a project whose only
            // invoice is zero still drops out.
            if (aging.Invoiced == 0 && aging.Received == 0)
            {
                continue;
            }

            // A missing customer gives an empty name, and the age is 0 when nothing is unpaid.
            rows.Add(new ReceivableRow(
                p.Id, p.SerialNumber, p.Name,
                p.CustomerId, p.Customer?.Name ?? string.Empty,
                p.Status.ToString(),
                aging.Invoiced, aging.Received, aging.Outstanding, aging.Credit,
                aging.Bucket0To30, aging.Bucket31To60, aging.Bucket61To90,
                aging.Bucket91To180, aging.Bucket180Plus,
                aging.OldestUnpaidInvoice,
                aging.OldestUnpaidInvoice is DateTime d ? Aging.AgeDays(d, asOn.Date) : 0));
        }

        // The ordinal tie-break on project number keeps equal balances in a fixed,
        // culture-independent order.
        return rows
            .OrderByDescending(r => r.Outstanding)
            .ThenBy(r => r.ProjectNo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Totals of <c>LoadAsync</c> — the Total row. The oldest date and
    /// age are taken across all projects, not copied from one.</summary>
    public static ReceivableRow Total(IReadOnlyCollection<ReceivableRow> rows) => new(
        0, string.Empty, "Total", 0, string.Empty, string.Empty,
        rows.Sum(_ => _.Invoiced), rows.Sum(_ => _.Received), rows.Sum(_ => _.Outstanding),
        rows.Sum(_ => _.Credit), rows.Sum(_ => _.Days0To30), rows.Sum(_ => _.Days31To60),
        rows.Sum(_ => _.Days61To90), rows.Sum(_ => _.Days91To180), rows.Sum(_ => _.Days180Plus),
        rows.Where(_ => _.OldestInvoice.HasValue).Select(_ => _.OldestInvoice).Min(),
        rows.Count == 0 ? 0 : rows.Max(_ => _.OldestAgeDays));
}
