/*
 * Builds the Accounting panel for the office home page as a set of cards and notes. It takes cash
 * and bank balances from a trial balance up to today, and this month's income and direct and
 * indirect expenses from module account totals. It uses a budget review for the year's surplus,
 * fund use and over-plan funds. When a receivables overview is supplied, it adds what is owed to
 * the office, split by module.
 */
using Accounting.Data;
using Accounting.Services;
using Best.Receivables;
using Microsoft.EntityFrameworkCore;

namespace Best.Dashboard;

/// <summary>The Accounting module for the office home page.</summary>
public static class AccountingSnapshot
{
    public static async Task<ModuleSnapshot> BuildAsync(
        AccountingDbContext context, DateTime today, ReceivablesOverview? receivables = null,
        CancellationToken cancellationToken = default)
    {
        // Drops the time of day so the month start and every date passed on below count whole
        // days.
        today = today.Date;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // SingleOrDefaultAsync throws if more than one fiscal year row exists; with none, the
        // month start is left as it is.
        var year = await context.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        // Keeps the month window inside the fiscal year: if the year starts on 15 March and today
        // is 20 March, the window runs from 15 March, not 1 March.
        if (year is not null && monthStart < year.StartDate.Date) monthStart = year.StartDate.Date;

        // Cash and bank are summed separately from each row's closing net, and the card turns Bad
        // only when their combined total is negative.
        var trial = await Ledger.TrialBalanceAsync(context, to: today, cancellationToken: cancellationToken);
        var cash = trial.Rows.Where(r => r.CashBankKind == Accounting.Models.CashBankKind.Cash).Sum(r => r.ClosingNet);
        var bank = trial.Rows.Where(r => r.CashBankKind == Accounting.Models.CashBankKind.Bank).Sum(r => r.ClosingNet);

        // The same month-to-date account totals feed the income card, the expenses card and the
        // indirect-expense note.
        var month = await Budgets.ModuleAccountsAsync(context, monthStart, today, cancellationToken);
        var income = month.Where(a => a.Type == Accounting.Models.AccountType.Income).Sum(a => a.Amount);
        var direct = month.Where(a => a.Type == Accounting.Models.AccountType.Expense && a.Direct).Sum(a => a.Amount);
        var indirect = month.Where(a => a.Type == Accounting.Models.AccountType.Expense && !a.Direct).Sum(a => a.Amount);

        var review = await Budgets.ReviewAsync(context, today, cancellationToken);
        var cards = new List<SnapshotCard>
        {
            new("Cash and bank", ModuleSnapshot.Money(cash + bank), $"cash {ModuleSnapshot.Money(cash)} - bank {ModuleSnapshot.Money(bank)}",
                cash + bank < 0 ? SnapshotTone.Bad : SnapshotTone.Good, "/accounting/reports/bank-balances", "bank"),
            new("Income this month", ModuleSnapshot.Money(income), "by the books", SnapshotTone.Good, "/accounting/module-summary", "money_in"),
            new("Expenses this month", ModuleSnapshot.Money(direct + indirect),
                $"direct {ModuleSnapshot.Money(direct)} - indirect {ModuleSnapshot.Money(indirect)}", SnapshotTone.Plain,
                "/accounting/module-summary", "money_out"),
            new(review.Surplus >= 0 ? "Surplus this year" : "Deficit this year", ModuleSnapshot.Money(Math.Abs(review.Surplus)),
                $"income {ModuleSnapshot.Money(review.Income)} less expenses {ModuleSnapshot.Money(review.Expense)}",
                review.Surplus >= 0 ? SnapshotTone.Good : SnapshotTone.Bad, "/accounting/budget-review", "kpi_scorecard"),
        };
        // The funds card appears only when the review has budget rows; with nothing allocated it
        // shows "-" rather than dividing by zero, and 4,500 used of 6,000 shows as 75%.
        if (review.Rows.Count > 0)
        {
            var over = review.Rows.Count(r => r.State == BudgetState.Over);
            cards.Add(new("Funds used", review.ExpenseAllocated > 0 ? $"{review.ExpenseUsed * 100 / review.ExpenseAllocated:0}%" : "-",
                $"{ModuleSnapshot.Money(review.ExpenseUsed)} of {ModuleSnapshot.Money(review.ExpenseAllocated)} allocated"
                + (over > 0 ? $" - {over} over" : string.Empty), over > 0 ? SnapshotTone.Bad : SnapshotTone.Plain,
                "/accounting/budget-review", "calculator"));
        }

        var notes = new List<SnapshotNote>();
        // The month-end projection note is added only when there is some indirect spending to
        // project from.
        if (indirect > 0)
        {
            notes.Add(new($"Indirect expenses (salaries, office and other running costs) are {ModuleSnapshot.Money(indirect)} so far this month - about "
                          + $"{ModuleSnapshot.Money(ModuleSnapshot.MonthProjection(indirect, today))} by the month end at this pace.", SnapshotTone.Plain,
                          "/accounting/module-summary"));
        }
        // Funds ahead of plan or over - the ones that need attention.
        foreach (var row in review.Rows.Where(r => r.State is BudgetState.Over or BudgetState.Watch)
                                 .OrderByDescending(r => r.State).ThenByDescending(r => r.Used - r.ExpectedByNow).Take(3))
        {
            // Rows are sorted by state value and then by how far use runs ahead of what was
            // expected by now; at most three are listed.
            notes.Add(new($"{row.Account}: {row.Indication.ToLowerInvariant()} ({ModuleSnapshot.Money(row.Used)} of {ModuleSnapshot.Money(row.Allocated)}).",
                row.State == BudgetState.Over ? SnapshotTone.Bad : SnapshotTone.Warn, "/accounting/budget-review"));
        }
        // Exactly one of these notes is added: the "no allocation" prompt when there are no budget
        // rows, or the unbudgeted-spending warning when rows exist but some spending falls outside
        // them.
        if (review.Rows.Count == 0)
        {
            notes.Add(new("No funds are allocated for the year yet - add them under Budgets to see how each is used.", SnapshotTone.Plain,
                "/accounting/budgets"));
        }
        else if (review.Unbudgeted.Count > 0)
        {
            // Codes are made distinct, so an account with several unbudgeted entries is counted
            // once.
            notes.Add(new($"{ModuleSnapshot.Money(review.Unbudgeted.Sum(u => u.Amount))} was spent on "
                          + $"{review.Unbudgeted.Select(u => u.Code).Distinct().Count()} account(s) that have no allocation.", SnapshotTone.Warn,
                          "/accounting/budget-review"));
        }

        // What is owed to the office, by module.
        if (receivables is not null)
        {
            // Only the owed list is used; the second value returned is discarded.
            var (owed, _) = await receivables.OwedAsync(today, cancellationToken);
            if (owed.Count > 0)
            {
                var byModule = string.Join(", ", owed.GroupBy(o => o.Module)
                    .Select(g => $"{g.Key} {ModuleSnapshot.Money(g.Sum(o => o.Outstanding))}"));
                var old = owed.Sum(o => o.Over90);
                // Inserted at index 1 so it sits straight after the cash and bank card; it turns
                // Bad when any amount is over 90 days, otherwise it shows Warn.
                cards.Insert(1, new("Owed to us", ModuleSnapshot.Money(owed.Sum(o => o.Outstanding)),
                    $"{owed.Count} owing - over 90 days {ModuleSnapshot.Money(old)}", old > 0 ? SnapshotTone.Bad : SnapshotTone.Warn,
                    "/accounting/receivables", "money_in"));
                notes.Add(new($"Receivable by module: {byModule}.", SnapshotTone.Plain, "/accounting/receivables"));
            }
        }

        return new ModuleSnapshot("Accounting", today, cards, notes);
    }
}
