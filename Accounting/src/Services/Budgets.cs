/*
 * Summarises how the period's voucher lines split across source modules and account heads, and
 * compares budget lines with actual movement. CellsAsync is the shared base: it sums debits and
 * credits in the database for each source, head and cost centre. The report methods then look up
 * heads in memory and sign each amount by account type. ModuleSummaryAsync builds on
 * ModuleAccountsAsync and adds voucher counts. ReviewAsync measures budget lines against the
 * fiscal year to date, and ProblemsAsync checks a line before it is saved.
 */
using Accounting.Data;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

public static class Budgets
{
    /// <summary>
    /// Any source not listed here falls back to its enum name.
    /// </summary>
    public static string ModuleName(VoucherSource source) => source switch
    {
        VoucherSource.Manual => "Accounting (entered by hand)",
        VoucherSource.Import => "Imported",
        VoucherSource.ContractingDayEnd => "Contracting",
        VoucherSource.HrPayroll => "Human Resource",
        VoucherSource.PointOfSale => "Point Of Sale",
        VoucherSource.Education => "Education",
        _ => source.ToString(),
    };

    /// <summary>
    /// A null source stands for a budget line that applies across all modules.
    /// </summary>
    public static string ModuleName(VoucherSource? source) => source is null ? "Every module" : ModuleName(source.Value);

    // ---- The money, grouped -------------------------

    private sealed record Cell(VoucherSource Source, int HeadId, int? CostCentreId, decimal Debit, decimal Credit);

    private static async Task<List<Cell>> CellsAsync(AccountingDbContext context, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        // The upper bound is the start of the following day and is exclusive, so vouchers stamped
        // at any time on the day of `to` are still counted.
        var next = to.Date.AddDays(1);
        var raw = await context.VoucherLines.AsNoTracking()
            .Where(l => l.Voucher.Date >= from.Date && l.Voucher.Date < next)
            .GroupBy(l => new { l.Voucher.Source, l.AccountHeadId, l.CostCentreId })
            .Select(g => new { g.Key.Source, g.Key.AccountHeadId, g.Key.CostCentreId, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit) })
            .ToListAsync(cancellationToken);
        // The grouping runs in the database; the anonymous rows are turned into Cell records only
        // after they are loaded.
        return raw.Select(r => new Cell(r.Source, r.AccountHeadId, r.CostCentreId, r.Debit, r.Credit)).ToList();
    }

    /// <summary>
    /// Income accounts are credit-normal, so credit 250 and debit 100 give 150; every other type
    /// nets debit minus credit.
    /// </summary>
    private static decimal AmountOf(AccountType type, decimal debit, decimal credit) => type == AccountType.Income ? credit - debit : debit - credit;

    /// <summary>Every module's spending and income over the period, account by account.</summary>
    public static async Task<List<ModuleAccountRow>> ModuleAccountsAsync(AccountingDbContext context, DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var cells = await CellsAsync(context, from, to, cancellationToken);
        // Heads are read with the dictionary indexer, so every head that a cell refers to must be
        // present in this load.
        var heads = await context.AccountHeads.AsNoTracking().Include(h => h.Group).ToDictionaryAsync(h => h.Id, cancellationToken);

        // Regrouping by source and head alone merges cost centres. Only income and expense heads
        // are kept, and a head that nets to zero is dropped.
        return cells
            .Where(c => heads[c.HeadId].Group.AccountType is AccountType.Income or AccountType.Expense)
            .GroupBy(c => new { c.Source, c.HeadId })
            .Select(g =>
            {
                var head = heads[g.Key.HeadId];
                var type = head.Group.AccountType;
                return new ModuleAccountRow(g.Key.Source, head.Code, head.Name, type, head.IsDirectExpense, AmountOf(type, g.Sum(c => c.Debit), g.Sum(c => c.Credit)));
            })
            .Where(r => r.Amount != 0)
            .OrderBy(r => r.Module)
            .ThenBy(r => r.Type)
            .ThenByDescending(r => r.Amount)
            .ToList();
    }

    /// <summary>Each module's spending against its budget, with the income it brought in, over the period.</summary>
    public static async Task<List<ModuleSummaryRow>> ModuleSummaryAsync(AccountingDbContext context, DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var accounts = await ModuleAccountsAsync(context, from, to, cancellationToken);

        // The books over the same dates, so a module that moved no money still shows up.
        var next = to.Date.AddDays(1);
        // Vouchers are counted directly, because a module whose vouchers net to zero has no
        // account rows.
        var counts = await context.Vouchers.AsNoTracking()
            .Where(v => v.Date >= from.Date && v.Date < next)
            .GroupBy(v => v.Source)
            .Select(g => new { Module = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
        var books = counts.ToDictionary(c => c.Module, c => c.Count);

        // The union of modules with vouchers and modules with amounts, in enum order. A module
        // that has amounts but no vouchers in the count gets 0 from GetValueOrDefault.
        return books.Keys.Union(accounts.Select(a => a.Module)).Order().Select(module =>
        {
            var rows = accounts.Where(a => a.Module == module).ToList();
            return new ModuleSummaryRow(
                module,
                books.GetValueOrDefault(module),
                Income: rows.Where(a => a.Type == AccountType.Income).Sum(a => a.Amount),
                DirectExpense: rows.Where(a => a.Type == AccountType.Expense && a.Direct).Sum(a => a.Amount),
                IndirectExpense: rows.Where(a => a.Type == AccountType.Expense && !a.Direct).Sum(a => a.Amount));
        }).ToList();
    }

    // ---- The review ---------------------------------

    /// <summary>Where the year stands against what it was given, and how far along it is.</summary>
    public static async Task<BudgetReview> ReviewAsync(AccountingDbContext context, DateTime asOn, CancellationToken cancellationToken = default)
    {
        // SingleOrDefault throws if the table holds more than one fiscal year row.
        var year = await context.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        var start = (year?.StartDate ?? new DateTime(asOn.Month >= 4 ? asOn.Year : asOn.Year - 1, 4, 1)).Date;
        // With no fiscal year row, the year is taken to run from the latest 1 April on or before asOn
        // to the day before the next 1 April.
        var end = (year?.EndDate ?? start.AddYears(1).AddDays(-1)).Date;
        // A review run after the year has ended stops at the year end. An earlier asOn is not
        // raised to the start here.
        var to = asOn.Date > end ? end : asOn.Date;

        // The day count includes both ends. Max(1) keeps the proration below from dividing by zero
        // if the end comes before the start.
        var totalDays = Math.Max(1, (end - start).Days + 1);
        // Days elapsed including today, clamped so an asOn before the start gives 0. In a 365-day
        // year, day 73 gives 73.
        var gone = Math.Clamp((to - start).Days + 1, 0, totalDays);

        // What the year has spent and earned so far, against the full budget.
        var cells = await CellsAsync(context, start, to, cancellationToken);
        var heads = await context.AccountHeads.AsNoTracking().Include(h => h.Group).ToDictionaryAsync(h => h.Id, cancellationToken);

        var lines = await context.BudgetLines.AsNoTracking()
            .Include(b => b.AccountHead).ThenInclude(h => h.Group)
            .Include(b => b.CostCentre)
            .ToListAsync(cancellationToken);

        var usage = lines
            .Select(line =>
            {
                var type = line.AccountHead.Group.AccountType;
                // A null module or cost centre on the line matches every cell for that head.
                var spent = cells.Where(c => c.HeadId == line.AccountHeadId
                    && (line.Module is null || c.Source == line.Module)
                    && (line.CostCentreId is null || c.CostCentreId == line.CostCentreId))
                    .ToList();

                // Multiplying before dividing keeps precision. An allocation of 36500 with 73 of
                // 365 days gone is expected to be at 7300.00.
                return new BudgetUseRow(
                    line,
                    Module: Budgets.ModuleName(line.Module),
                    Code: line.AccountHead.Code,
                    Account: line.AccountHead.Name,
                    Type: type,
                    CostCentre: line.CostCentre?.Name,
                    Allocated: line.Amount,
                    Used: AmountOf(type, spent.Sum(c => c.Debit), spent.Sum(c => c.Credit)),
                    ExpectedByNow: Math.Round(line.Amount * gone / totalDays, 2, MidpointRounding.AwayFromZero));
            })
            .OrderBy(r => r.Type).ThenBy(r => r.Module).ThenBy(r => r.Code)
            .ToList();

        // Spending on accounts that no budget line covers.
        var budgeted = lines.Select(l => l.AccountHeadId).ToHashSet();
        // Heads count as budgeted whatever the module or cost centre, so a head budgeted for one
        // module is never listed here for another. Expense is debit-normal, so the amount is debit
        // minus credit.
        var unbudgeted = cells
            .Where(c => heads[c.HeadId].Group.AccountType == AccountType.Expense && !budgeted.Contains(c.HeadId))
            .GroupBy(c => new { c.Source, c.HeadId })
            .Select(g => new ModuleAccountRow(
                g.Key.Source, heads[g.Key.HeadId].Code, heads[g.Key.HeadId].Name, AccountType.Expense, heads[g.Key.HeadId].IsDirectExpense,
                g.Sum(c => c.Debit) - g.Sum(c => c.Credit)))
            .Where(r => r.Amount != 0)
            .OrderByDescending(r => r.Amount)
            .ToList();

        // These totals cover every income or expense cell in the period, whether or not a budget
        // line covers it.
        decimal Total(AccountType type) => cells.Where(c => heads[c.HeadId].Group.AccountType == type).Sum(c => AmountOf(type, c.Debit, c.Credit));

        return new BudgetReview(usage, unbudgeted, Income: Total(AccountType.Income), Expense: Total(AccountType.Expense));
    }

    // ---- Before you save -----------------------------

    /// <summary>What is wrong with a budget line, so the form can say so before it is written. Empty when it is fine.</summary>
    public static async Task<List<string>> ProblemsAsync(AccountingDbContext context, BudgetLine line, CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();

        var head = await context.AccountHeads.AsNoTracking().Include(h => h.Group)
            .FirstOrDefaultAsync(h => h.Id == line.AccountHeadId, cancellationToken);

        // The later checks need the head's group, so a missing account ends the checks early.
        if (head is null)
        {
            problems.Add("Pick the account.");
            return problems;
        }

        // Asset, liability and other types are reported, but checking continues so that a
        // duplicate is also flagged.
        if (head.Group.AccountType is not (AccountType.Expense or AccountType.Income))
            problems.Add($"{head.Code} - {head.Name} is a {AccountTypes.Label(head.Group.AccountType)} account. A fund is allocated to an expense account, or a target set for an income account.");

        // The line's own Id is excluded so that editing an existing line does not find itself. The
        // comparison runs in the database through EF Core, where by default two nulls compare as
        // equal, so two lines for all modules clash.
        var already = await context.BudgetLines.AnyAsync(
            b => b.Id != line.Id && b.AccountHeadId == line.AccountHeadId && b.Module == line.Module && b.CostCentreId == line.CostCentreId, cancellationToken);
        if (already)
            problems.Add("This account already has an allocation for the same module and cost centre - open that one and change it.");

        return problems;
    }
}
