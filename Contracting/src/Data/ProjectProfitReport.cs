/*
 * Builds one profitability row per project, or for a single project when an id is given. It runs a
 * query for the projects, a query for quoted totals and four window-limited queries for invoices,
 * receipts, expenses and purchase bills, each keyed by project id. The results are then joined in
 * memory by dictionary lookups on each project's id, so a project with no matching records gets
 * zero amounts.
 */
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

public static class ProjectProfitReport {
    /// <summary>
    /// Per-project / per-customer profitability over a date window.
    ///
    /// Quoted (عروض السعر): the total of the latest Confirmed proposal, or of the latest proposal when
    ///   none is confirmed. Not limited to the window.
    /// Invoiced (فواتير): invoices dated within [from,to].
    /// Received (إيصالات): receipts dated within [from,to].
    /// Expenses/Cost of services: dated expenses + dated purchase bills.
    /// </summary>
    public static async Task<List<ProjectProfitRow>> LoadAsync(ContractingDbContext context,
                                                                 DateTime? from = null, DateTime? to = null,
                                                                 int? projectId = null) {
        // A missing from gives no lower bound, and the time of day is dropped so the window starts
        // at midnight.
        DateTime start = from?.Date ?? DateTime.MinValue;
        // The end is exclusive and set to the following midnight, so a to value of day D at 15:00
        // still includes every record of day D under the "< end" comparisons below.
        DateTime end = to?.Date.AddDays(1) ?? DateTime.MaxValue;

        IQueryable<Models.Project> projectQuery = context.Projects.AsNoTracking().Include(p => p.Customer);
        if (projectId.HasValue) projectQuery = projectQuery.Where(p => p.Id == projectId);
        var projects = await projectQuery.OrderBy(p => p.Id).ToListAsync();

        // Unlike the sums below, this query ignores the date window. The cast to decimal? lets
        // FirstOrDefault return null when no proposal is confirmed, so ?? falls back to the
        // highest-Id proposal of any status. Example: a confirmed Id 3 totalling 100 and an
        // unconfirmed Id 5 totalling 120 give 100; without Id 3 they give 120.
        var quotedByProject = await context.Proposals.AsNoTracking()
            .Where(p => p.ProjectId != null
                        && (projectId == null || p.ProjectId == projectId))
            .GroupBy(p => p.ProjectId!.Value)
            .Select(g => new {
                ProjectId = g.Key,
                Confirmed = g.Any(p => p.Status == Models.ProposalStatus.Confirmed),
                Total = g.Where(p => p.Status == Models.ProposalStatus.Confirmed)
                         .OrderByDescending(p => p.Id)
                         .Select(p => (decimal?)p.Total)
                         .FirstOrDefault()
                        ?? g.OrderByDescending(p => p.Id).Select(p => p.Total).FirstOrDefault()
            })
            .ToDictionaryAsync(x => x.ProjectId, x => (Total: x.Total, Confirmed: x.Confirmed));

        var invoicedByProject = await Sum(
            context.Invoices.Where(i => i.InvoiceDate >= start && i.InvoiceDate < end
                                        && (projectId == null || i.ProjectId == projectId)),
            i => i.ProjectId, i => i.TotalAmount);

        // Receipts and expenses may have no project, so null ids are filtered out before .Value is
        // read, while invoices and bills pass ProjectId directly as an int.
        var receivedByProject = await Sum(
            context.Receipts.Where(r => r.ProjectId != null && r.ReceiptDate >= start
                                        && r.ReceiptDate < end
                                        && (projectId == null || r.ProjectId == projectId)),
            r => r.ProjectId!.Value, r => r.Amount);

        var expensesByProject = await Sum(
            context.ProjectExpenses.Where(e => e.ProjectId != null && e.ExpenseDate >= start
                                               && e.ExpenseDate < end
                                               && (projectId == null || e.ProjectId == projectId)),
            e => e.ProjectId!.Value, e => e.Amount);

        var billsByProject = await Sum(
            context.PurchaseBills.Where(b => b.BillDate >= start && b.BillDate < end
                                             && (projectId == null || b.ProjectId == projectId)),
            b => b.ProjectId, b => b.Amount);

        // For a project with no proposals, GetValueOrDefault returns the default tuple, which
        // gives a Total of 0 and Confirmed as false. A project without a customer gets an empty
        // name.
        return projects.Select(p => new ProjectProfitRow(
            p.Id, p.SerialNumber, p.Name,
            p.Customer?.Name ?? string.Empty,
            p.Category.ToString(),
            p.Status.ToString(),
            quotedByProject.GetValueOrDefault(p.Id).Total,
            invoicedByProject.GetValueOrDefault(p.Id),
            receivedByProject.GetValueOrDefault(p.Id),
            expensesByProject.GetValueOrDefault(p.Id),
            billsByProject.GetValueOrDefault(p.Id),
            quotedByProject.GetValueOrDefault(p.Id).Confirmed
        )).ToList();
    }

    /// <summary>
    /// Loads every matching row as an id/amount pair, then groups and sums them in memory, one
    /// entry per distinct project id.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> Sum<T>(IQueryable<T> source,
                                                                 System.Linq.Expressions.Expression<Func<T, int>> projectId,
                                                                 System.Linq.Expressions.Expression<Func<T, decimal>> amount) {
        var rows = await source.Select(x => new { ProjectId = projectId.Compile()(x), Amount = amount.Compile()(x) }).ToListAsync();
        return rows.GroupBy(r => r.ProjectId).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
    }
}
