using System.Collections.Generic;
using System.Linq;
using Accounting.Models;

namespace Accounting.Services
{
    /// <summary>
    /// One row of the Trial Balance: a head with its opening,
    /// period movement and closing balance.
    /// </summary>
    /// <remarks>
    /// <para>Closing net is always <c>opening + period</c> (positive = debit, negative =
    /// credit).</para>
    /// <para>Only a positive closing goes to the Debit column and only a negative
    /// closing goes to the Credit column; a zero closing shows in neither.</para>
    /// </remarks>
    public sealed record TrialBalanceRow(
        int HeadId,
        string Code,
        string Name,
        AccountType AccountType,
        CashBankKind CashBankKind,
        decimal OpeningDebit,
        decimal OpeningCredit,
        decimal PeriodDebit,
        decimal PeriodCredit)
    {
        /// <summary>
        /// Opening and period are each held as a debit and a credit amount and netted here, so a
        /// row with opening debit 100, opening credit 0, period debit 30 and period credit 80
        /// closes at 50, a debit.
        /// </summary>
        public decimal ClosingNet => OpeningDebit - OpeningCredit + PeriodDebit - PeriodCredit;
        /// <summary>
        /// The closing net lands in at most one column, which keeps each row's closing debit less
        /// closing credit equal to its net.
        /// </summary>
        public decimal ClosingDebit => ClosingNet > 0 ? ClosingNet : 0m;
        public decimal ClosingCredit => ClosingNet < 0 ? -ClosingNet : 0m;
    }

    /// <summary>The full Trial Balance result: the rows plus grand totals and the balance check.</summary>
    public sealed record TrialBalance(IReadOnlyList<TrialBalanceRow> Rows)
    {
        public decimal OpeningDebit => Rows.Sum(r => r.OpeningDebit);
        public decimal OpeningCredit => Rows.Sum(r => r.OpeningCredit);
        public decimal PeriodDebit => Rows.Sum(r => r.PeriodDebit);
        public decimal PeriodCredit => Rows.Sum(r => r.PeriodCredit);
        /// <summary>
        /// Because each row splits its net into one column, these totals differ by the sum of all
        /// row nets; they match only when total debits equal total credits.
        /// </summary>
        public decimal ClosingDebit => Rows.Sum(r => r.ClosingDebit);
        public decimal ClosingCredit => Rows.Sum(r => r.ClosingCredit);

        /// <summary>True when the closing balance nets to zero (debits equal credits).</summary>
        public bool IsBalanced => ClosingDebit == ClosingCredit;

        /// <summary>Closing debit less closing credit; zero exactly when the TB is balanced.</summary>
        public decimal Difference => ClosingDebit - ClosingCredit;
    }
}
