using Accounting.Data;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>
/// What carrying a year forward did: how many opening rows were written, and the debit and credit
/// they add up to.
/// <c>SurplusCarried</c> is the net surplus/deficit of the old year's income and expense, now moved
/// into capital ("Profit &amp; Loss A/c") on the new year's books: positive when there was a surplus,
/// negative when there was a deficit, zero when the two sides of income and expense were level.
/// </summary>
public sealed record CarryForwardResult(int Accounts, decimal Debit, decimal Credit,
                                        decimal SurplusCarried);

/// <summary>
/// Rules for a year's opening balances: checks on a balance and on its year, and carrying the
/// closing position of an old year forward into a new year's books.
/// </summary>
public static class OpeningBalanceService
{
    /// <summary>
    /// The reason a year's opening balances cannot be changed - a closed year, or one whose posting
    /// lock covers them - or null when they can be.
    /// </summary>
    public static string? YearProblem(FiscalYearInfo year)
    {
        if (year.Status != FinancialYearStatus.Open)
            return $"The financial year {year.Name} is closed - its opening balances cannot be changed.";
        // The lock covers the opening balances once it reaches the year's start date; only the
        // date parts are compared, so a lock timed later on that same day counts.
        if (year.PostingLockedThrough is { } lockedThrough && lockedThrough.Date >= year.StartDate.Date)
            return $"Entries up to {lockedThrough:d} are locked, which includes the opening balances - lift the lock in"
                 + " Administration > Financial Years first.";

        return null;
    }

    /// <summary>
    /// Problems with a balance. An opening balance is a plain debit or credit - never both, never
    /// negative, never zero - pinned to a real account.
    /// </summary>
    public static List<string> Problems(OpeningBalance balance)
    {
        List<string> result = [];
        if (balance.AccountHeadId <= 0)
            result.Add("Pick the account.");
        // The sign checks are exclusive: a negative amount reports only that, and the both-sides
        // and zero checks apply only when neither side is negative.
        if (balance.Debit < 0 || balance.Credit < 0)
            result.Add("An opening balance cannot be negative - put it on the other side instead.");
        else if (balance.Debit > 0 && balance.Credit > 0)
            result.Add("An opening balance is either a debit or a credit, not both.");
        else if (balance.Debit == 0 && balance.Credit == 0)
            result.Add("Enter the amount, as a debit or as a credit.");
        // Rounding to two places changes any amount with finer precision, so only whole paise
        // pass.
        if (decimal.Round(balance.Debit, 2) != balance.Debit || decimal.Round(balance.Credit, 2) != balance.Credit)
            result.Add("Amounts have at most two decimal places (paise).");
        return result;
    }

    /// <summary>
    /// Carries the closing position of <paramref name="from"/>'s year forward into
    /// <paramref name="to"/>'s opening balances: every real account's closing net becomes an
    /// opening row, and the old year's surplus or deficit (the balance of its income and expense
    /// accounts) becomes part of the opening capital ("Profit &amp; Loss A/c").
    /// </summary>
    /// <remarks>
    /// Refuses when the new year is closed or locked, when it already has opening balances entered
    /// by hand or imported - clear them first - or when an account with a balance to carry does not
    /// exist on the new year's chart, Profit &amp; Loss A/c included. On refusal nothing is written.
    /// Balances carried forward earlier are replaced. The positions are recomputed from the ledger.
    /// </remarks>
    public static async Task<CarryForwardResult> CarryForwardAsync(
        AccountingDbContext from, AccountingDbContext to, string? userName = null,
        CancellationToken cancellationToken = default)
    {
        FiscalYearInfo? year = await to.FiscalYear.AsNoTracking().SingleOrDefaultAsync(cancellationToken)
            ?? throw new FinancialYearException(
                "The new year's books have no financial year record.");
        if (YearProblem(year) is { } notOpen)
            throw new FinancialYearException(notOpen);

        // Only hand-entered or imported rows block the carry forward; earlier carried-forward rows
        // are removed and written again below.
        int existing = await to.OpeningBalances
                               .CountAsync(o => o.Source != OpeningBalanceSource.CarriedForward,
                                           cancellationToken);
        if (existing > 0)
            throw new FinancialYearException(year.Name + " already has " + existing
                + " opening balance(s) entered by hand or imported - clear them first, or keep them"
                + " and do not carry forward.");

        TrialBalance trial = await Ledger.TrialBalanceAsync(from, cancellationToken: cancellationToken);
        // Nominal rows net to the surplus with the sign flipped: a credit-natured income closing
        // net of -500 against an expense of 300 gives a surplus of 200, a deficit when expenses
        // outweigh income.
        decimal surplus = trial.Rows.Where(r => AccountTypes.IsNominal(r.AccountType))
                               .Sum(r => -r.ClosingNet);            // income is credit-natured
        Dictionary<string, decimal> carry = new(StringComparer.Ordinal);
        foreach (TrialBalanceRow row in trial.Rows.Where(r => !AccountTypes.IsNominal(r.AccountType)
                                                              && r.ClosingNet != 0))
            carry[row.Code] = row.ClosingNet;
        if (surplus != 0)
            // the old year's surplus or deficit joins Profit & Loss A/c (code 3001) in capital
            carry["3001"] = carry.GetValueOrDefault("3001") - surplus;

        Dictionary<string, int> heads = await to.AccountHeads.AsNoTracking()
            .ToDictionaryAsync(h => h.Code, h => h.Id, StringComparer.Ordinal, cancellationToken);
        // Every missing code is listed, sorted, before anything is removed, so a refusal leaves
        // the new year's books untouched.
        List<string> missing = [.. carry.Keys.Where(code => !heads.ContainsKey(code)).OrderBy(code => code)];
        if (missing.Count > 0)
            throw new FinancialYearException(year.Name + " has no account with code "
                + string.Join(", ", missing) + ", which have a balance to carry forward - the new year's"
                + " chart must contain them.");

        // Every row still in the table is carried-forward, since the count above refused any other
        // kind, so running this again replaces the earlier result instead of adding to it.
        to.OpeningBalances.RemoveRange(await to.OpeningBalances.ToListAsync(cancellationToken));
        decimal debit = 0, credit = 0;
        int count = 0;
        // Zero nets are skipped here because 3001 can cancel to zero after the surplus is added;
        // the ordinal ordering fixes the order in which serial numbers are taken.
        foreach ((string code, decimal net) in carry.Where(c => c.Value != 0)
                                                    .OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            OpeningBalance opening = new()
            {
                AccountHeadId = heads[code],
                Debit = net > 0 ? net : 0,
                Credit = net < 0 ? -net : 0,
                AsOfDate = year.StartDate,
                Source = OpeningBalanceSource.CarriedForward,
                CreatedBy = userName,
                SerialNumber = await Best.Core.Entry.SerialNumbers.NextAsync(to,
                    "OpeningBalance", "OB"),
            };
            to.OpeningBalances.Add(opening);
            debit += opening.Debit;
            credit += opening.Credit;
            count++;
        }
        // One save writes the removals and the new rows together.
        await to.SaveChangesAsync(cancellationToken);
        return new CarryForwardResult(count, debit, credit, surplus);
    }
}
