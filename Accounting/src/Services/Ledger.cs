namespace Accounting.Services;
using Accounting.Data;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;
// ============================================================================
// Trial balance per account head.
//
// The opening columns hold the entered opening balances plus every line of a
// voucher dated before `from`, netted into one column. The period columns hold
// the debits and credits of the lines dated from `from` through `to`, both
// compared by day. A cost-centre filter keeps only the lines of that cost
// centre; entered opening balances are then left out.
// ============================================================================
public static class Ledger
{
    public static async Task<TrialBalance> TrialBalanceAsync(
        AccountingDbContext context,
        DateTime? from = null, DateTime? to = null, int? costCentreId = null,
        CancellationToken cancellationToken = default)
    {
        var openings = context.OpeningBalances.AsNoTracking().AsQueryable();
        // Entered openings carry no cost centre, so a cost-centre report yields none of them while
        // keeping the same query shape.
        if (costCentreId.HasValue)
            openings = openings.Where(_ => false);
        var inserted = await openings.GroupBy(o => o.AccountHeadId)
            .Select(g => new { HeadId = g.Key, Debit = g.Sum(o => o.Debit), Credit = g.Sum(o => o.Credit) })
            .ToListAsync(cancellationToken);

        var lines = context.VoucherLines.AsNoTracking().AsQueryable();
        if (costCentreId.HasValue) lines = lines.Where(l => l.CostCentreId == costCentreId);

        // The defaults are never used unless the matching bound is set; the filters below compare
        // only the date part, so a time of day on `to` still includes that whole day.
        DateTime start = from.GetValueOrDefault(), floor = from.GetValueOrDefault(), ceiling = to.GetValueOrDefault();

        var openingSums = lines.Where(l => l.Voucher.Date < start.Date)
            .GroupBy(l => l.AccountHeadId)
            .Select(g => new { HeadId = g.Key, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit) });
        // Without `from` there is no earlier period, so the opening columns hold only entered
        // openings; `start` is the default date then, and the query is skipped rather than run
        // against it.
        var opening = from.HasValue
            ? await openingSums.ToListAsync(cancellationToken)
            : [];

        // The period filter is applied after `openingSums` is built, so lines before `from` count
        // only toward the opening columns.
        if (from.HasValue) lines = lines.Where(l => l.Voucher.Date >= floor.Date);
        if (to.HasValue) lines = lines.Where(l => l.Voucher.Date <= ceiling.Date);

        var sums = lines.GroupBy(l => l.AccountHeadId)
            .Select(g => new { HeadId = g.Key, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit) });
        var ended = await sums.ToListAsync(cancellationToken);

        var ids = inserted.Select(o => o.HeadId)
            .Concat(opening.Select(b => b.HeadId))
            .Concat(ended.Select(p => p.HeadId))
            .Distinct().ToList();
        var heads = await context.AccountHeads.AsNoTracking().Include(h => h.Group)
            .Where(h => ids.Contains(h.Id)).ToDictionaryAsync(h => h.Id, cancellationToken);

        var rows = new List<TrialBalanceRow>();
        foreach (var id in ids)
        {
            // Every id comes from rows keyed to an account head, so the lookup is expected to find
            // it.
            var h = heads[id];
            var i = inserted.FirstOrDefault(v => v.HeadId == id);
            var o = opening.FirstOrDefault(v => v.HeadId == id);
            var e = ended.FirstOrDefault(b => b.HeadId == id);
            // A netted balance becomes one column or the other, never both.
            var net = (i?.Debit ?? decimal.Zero) - (i?.Credit ?? decimal.Zero)
                    + (o?.Debit ?? decimal.Zero) - (o?.Credit ?? decimal.Zero);
            rows.Add(new TrialBalanceRow(
                id, h.Code, h.Name, h.Group.AccountType, h.CashBankKind,
                net > decimal.Zero ? net : decimal.Zero,
                net < decimal.Zero ? -net : decimal.Zero,
                 e?.Debit ?? decimal.Zero, e?.Credit ?? decimal.Zero));
        }
        // Ordinal order sorts codes by character value, so "10" comes before "9".
        return new TrialBalance(rows.OrderBy(r => r.Code, StringComparer.Ordinal).ToList());
    }
    // ----------------------------------------------------------------------
    // Debit minus credit over all entered opening balances.
    public static async Task<decimal> OpeningDifferenceAsync(
        AccountingDbContext context, CancellationToken cancellationToken = default)
    {   var openings = context.OpeningBalances.AsNoTracking()
            .GroupBy(_ => 1).Select(g => new { Debit = g.Sum(o => o.Debit), Credit = g.Sum(o => o.Credit) });
        // Grouping by a constant yields no group when there are no rows, which is reported as
        // zero.
        var o = await openings.FirstOrDefaultAsync(cancellationToken);
        return o is null ? decimal.Zero : o.Debit - o.Credit;
    }
    // ----------------------------------------------------------------------
}
