using Accounting.Models;

namespace Accounting.Services;

/// <summary>
/// The rules every voucher must satisfy, checked on a <see cref="VoucherRequest"/>'s lines before anything is written. Kept pure -
/// the account heads a voucher names are passed in, never looked up - so the rules are testable without a database.
/// </summary>
public static class VoucherRules
{
    /// <summary>The largest amount a single line may carry.</summary>
    public const decimal MaxAmount = 9_999_999_999_999.99m;

    /// <summary>
    /// The voucher's shape: at least two lines, each naming an account and carrying a debit or a credit (not both), with at most two
    /// decimal places (paise) and within <see cref="MaxAmount"/>; the whole balances exactly. Empty when the shape is fine.
    /// </summary>
    public static List<string> ShapeProblems(IReadOnlyList<VoucherLineRequest> lines)
    {
        var problems = new List<string>();

        // This problem is still recorded alongside the per-line ones, so a one-line voucher
        // reports everything wrong with it in one pass.
        if (lines.Count < 2)
        {
            problems.Add("A voucher needs at least two lines - something debited and something credited.");
        }

        decimal debits = 0, credits = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var line    = lines[i];
            var lineNo  = i + 1;

            if (line.AccountHeadId <= 0)
            {
                problems.Add($"Line {lineNo}: pick the account.");
            }

            // The checks form one chain, so a line that is negative is not also reported as zero
            // or as both a debit and a credit.
            if (line.Debit < 0 || line.Credit < 0)
            {
                problems.Add($"Line {lineNo}: an amount cannot be negative.");
            }
            else if (line.Debit == 0 && line.Credit == 0)
            {
                problems.Add($"Line {lineNo}: the amount is zero - enter an amount or remove the line.");
            }
            else if (line.Debit > 0 && line.Credit > 0)
            {
                problems.Add($"Line {lineNo}: a line is either a debit or a credit, not both.");
            }

            // The decimal-place and size checks run independently of the sign checks, so one line
            // can collect several problems.
            if (HasMoreThanTwoDecimals(line.Debit) || HasMoreThanTwoDecimals(line.Credit))
            {
                problems.Add($"Line {lineNo}: amounts have at most two decimal places (paise).");
            }

            if (line.Debit > MaxAmount || line.Credit > MaxAmount)
            {
                problems.Add($"Line {lineNo}: the amount is too large.");
            }

            // Negatives are counted as zero; they already fail the shape, and a negative total
            // would only distort the difference shown.
            debits  += Math.Max(line.Debit,  0);
            credits += Math.Max(line.Credit, 0);
        }

        // Balance is checked once the lines are shaped - a difference on top of the other problems is noise, not help.
        if (problems.Count == 0 && debits != credits)
        {
            problems.Add($"The voucher does not balance: debits {debits:N2}, credits {credits:N2} (difference {Math.Abs(debits - credits):N2}).");
        }

        return problems;
    }

    /// <summary>Money is in paise - a line with more than two decimals (1.005) is refused.</summary>
    private static bool HasMoreThanTwoDecimals(decimal value) => decimal.Round(value, 2) != value;

    /// <summary>
    /// The date rule: the financial year is open, the date lies inside it, and after its lock (<see cref="FiscalYearInfo.PostingLockedThrough"/>).
    /// Null when the date is fine.
    /// </summary>
    public static string? DateProblem(DateTime date, FiscalYearInfo year)
    {
        if (year.Status != FinancialYearStatus.Open)
        {
            return $"The financial year {year.Name} is closed - nothing more can be posted to it.";
        }

        // Compared as calendar dates, so a time of day never decides a boundary date.
        if (date.Date < year.StartDate.Date || date.Date > year.EndDate.Date)
        {
            return $"The date {date:d} is outside the financial year {year.Name} ({year.StartDate:d} to {year.EndDate:d}).";
        }

        // The lock date is inclusive: with a lock through 31 March, 31 March is refused and 1
        // April is allowed.
        if (year.PostingLockedThrough is { } lockedThrough && date.Date <= lockedThrough.Date)
        {
            return $"Entries up to {lockedThrough:d} are locked - the date must be after {lockedThrough:d}.";
        }

        return null;
    }

    /// <summary>
    /// Whether the voucher may still be edited or deleted: its financial year is open and its date is after the year's lock.
    /// Null when editable.
    /// </summary>
    public static string? EditProblem(Voucher voucher, FiscalYearInfo year)
    {
        if (year.Status != FinancialYearStatus.Open)
        {
            return $"The financial year {year.Name} is closed - voucher {voucher.SerialNumber} cannot be changed.";
        }

        // This is the same inclusive lock as DateProblem, applied to the date the voucher already
        // carries.
        if (year.PostingLockedThrough is { } lockedThrough && voucher.Date.Date <= lockedThrough.Date)
        {
            return $"Voucher {voucher.SerialNumber} is dated {voucher.Date:d}, inside the locked period (up to {lockedThrough:d}) - it cannot be changed.";
        }

        return null;
    }

    /// <summary>
    /// The account-head rules. Every named head must exist (and, when <paramref name="checkActive"/> is set, be active); and a
    /// receipt, a payment and a contra voucher have a cash/bank discipline a journal entry does not:
    /// a receipt debits cash or a bank account and credits anything else; a payment is the mirror image; a contra
    /// voucher moves money between two different cash/bank accounts - exactly one debit and one credit line; a journal never touches cash or bank.
    /// A receipt also needs a debit line and a payment a credit line.
    /// </summary>
    public static List<string> HeadProblems(VoucherType type, IReadOnlyList<VoucherLineRequest> lines,
                                            IReadOnlyDictionary<int, AccountHead> heads, bool checkActive = true)
    {
        var problems = new List<string>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // A missing account was already reported by ShapeProblems, so it is skipped here
            // rather than reported twice.
            if (line.AccountHeadId <= 0)
            {
                continue;
            }

            if (!heads.TryGetValue(line.AccountHeadId, out var head))
            {
                problems.Add($"Line {i + 1}: the account does not exist.");
                continue;
            }

            if (checkActive && !head.IsActive)
            {
                problems.Add($"Line {i + 1}: the account {head.Display} is inactive.");
            }

            // Any line without a positive debit is treated as the credit side; the shape rules
            // make sure it really is a credit.
            var debit = line.Debit > 0;
            switch (type)
            {
                case VoucherType.Receipt:
                    if (debit && !head.IsCashOrBank)
                    {
                        problems.Add($"Line {i + 1}: a receipt is debited to cash or a bank account, not {head.Display}.");
                    }
                    else if (!debit && head.IsCashOrBank)
                    {
                        problems.Add($"Line {i + 1}: a receipt is credited to the account the money came from, not to {head.Display} - use a contra voucher to move money between cash and bank.");
                    }
                    // Each case continues to the next line, so one line gets at most one cash/bank
                    // complaint.
                    continue;

                case VoucherType.Payment:
                    if (!debit && !head.IsCashOrBank)
                    {
                        problems.Add($"Line {i + 1}: a payment is paid from cash or a bank account, not {head.Display}.");
                    }
                    else if (debit && head.IsCashOrBank)
                    {
                        problems.Add($"Line {i + 1}: a payment is debited to the account it was spent on, not to {head.Display} - use a contra voucher to move money between cash and bank.");
                    }
                    continue;

                case VoucherType.Contra:
                    if (!head.IsCashOrBank)
                    {
                        problems.Add($"Line {i + 1}: a contra voucher moves money between cash and bank accounts only; {head.Display} is neither.");
                    }
                    continue;

                // Cash and bank movements go through receipt, payment or contra vouchers, never a journal.
                case VoucherType.Journal when head.IsCashOrBank:
                    problems.Add($"Line {i + 1}: a journal voucher cannot touch cash or bank ({head.Display}) - use a receipt, payment or contra voucher.");
                    continue;
            }
        }

        // A contra voucher is a fund movement between exactly two different cash/bank heads.
        if (type == VoucherType.Contra && problems.Count == 0)
        {
            // The count checks are left until every head has passed, so a contra with wrong heads
            // does not also report a line-count problem.
            if (lines.Count != 2 || lines.Count(l => l.Debit > 0) != 1)
            {
                problems.Add("A contra voucher has exactly one debit line and one credit line.");
            }
            else if (lines[0].AccountHeadId == lines[1].AccountHeadId)
            {
                problems.Add("A contra voucher moves money between two different accounts.");
            }
        }

        // A receipt or payment needs its cash/bank side: a receipt a debit line, a payment a credit line.
        if ((type is VoucherType.Receipt or VoucherType.Payment) && problems.Count == 0)
        {
            var settlementIsDebit = type == VoucherType.Receipt;
            // The per-line checks cannot catch a voucher made only of credits (or only of debits),
            // so the cash/bank side is required here.
            if (!lines.Any(l => (l.Debit > 0) == settlementIsDebit))
            {
                problems.Add(type == VoucherType.Receipt
                    ? "A receipt needs the cash or bank account it was received into."
                    : "A payment needs the cash or bank account it was paid from.");
            }
        }

        return problems;
    }

    /// <summary>
    /// What a movement between the two heads is called: cash into a bank account is a deposit, a bank account into cash a
    /// withdrawal, anything else a transfer.
    /// </summary>
    public static ContraKind ContraKindOf(AccountHead debited, AccountHead credited)
    {
        var inflow  = debited.CashBankKind;
        var outflow = credited.CashBankKind;

        // Inflow is the debited head, so a debit to Bank with a credit to Cash is a deposit.
        return inflow == CashBankKind.Bank && outflow == CashBankKind.Cash ? ContraKind.Deposit
             : inflow == CashBankKind.Cash && outflow == CashBankKind.Bank ? ContraKind.Withdrawal
             : ContraKind.Transfer;
    }

    /// <summary>
    /// The structural rules, checked on a voucher about to be written: its lines pass <see cref="ShapeProblems"/>, and its total
    /// is the sum of its debits. Null when the voucher is fine.
    /// </summary>
    public static string? StoredVoucherProblem(Voucher voucher)
    {
        // Only the head, debit and credit are projected, so narration and cost centre play no part
        // in the stored check.
        var problems = ShapeProblems(voucher.Lines.Select(l => new VoucherLineRequest(l.AccountHeadId, l.Debit, l.Credit)).ToList());
        if (problems.Count > 0)
        {
            return $"Voucher {(string.IsNullOrEmpty(voucher.SerialNumber) ? "(new)" : voucher.SerialNumber)} cannot be stored: {problems[0]}";
        }

        // The total is the debit side only; a voucher of 500 debit and 500 credit totals 500, not
        // 1,000.
        if (voucher.TotalAmount != voucher.Lines.Sum(l => l.Debit))
        {
            return $"Voucher {voucher.SerialNumber} cannot be stored: its total {voucher.TotalAmount:N2} is not the sum of its debits.";
        }

        return null;
    }
}
