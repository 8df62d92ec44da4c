/*
 * Loads the Contracting receivables report as of the given date through a new context from the
 * factory. It keeps only rows with a positive outstanding amount, maps each into a ReceivableItem
 * for this module, and returns them largest outstanding first.
 */
using Contracting.Data;
using Microsoft.EntityFrameworkCore;

namespace Best.Receivables;

/// <summary>Outstanding project receivables owed to us, from the Contracting module. Read-only.</summary>
public sealed class ContractingReceivables(IDbContextFactory<ContractingDbContext> factory) : IReceivableSource
{
    public string Module => "Contracting";

    public async Task<List<ReceivableItem>> OwedAsync(DateTime asOn, CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method ends; the final ToList runs the query before
        // that happens.
        await using var context = await factory.CreateDbContextAsync(cancellationToken);

        var rows = await ReceivablesReport.LoadAsync(context, asOn, false, null);

        return rows.Where(r => r.Outstanding > 0)
            .Select(r => new ReceivableItem(Module,
                r.Customer,
                $"{r.ProjectNo} - {r.Project}",
                null,
                r.Invoiced, r.Received,
                r.Days0To30, r.Days31To60, r.Days61To90, r.Days91To180 + r.Days180Plus,
                r.OldestInvoice,
                "/contracting/receivables?all=1"))
            .OrderByDescending(r => r.Outstanding).ToList();
    }
}
