/*
 * Totals one module's vouchers, income and expenses, and derives its display name and net.
 */
namespace Accounting.Services;

using Accounting.Data;
using Accounting.Models;

public sealed record ModuleSummaryRow(VoucherSource Module, int Vouchers, decimal Income, decimal DirectExpense, decimal IndirectExpense)
{
    public string Name => Budgets.ModuleName(Module);
    public decimal Expense => DirectExpense + IndirectExpense;
    /// <summary>
    /// Income 500, direct 200, indirect 100 gives net 200.
    /// </summary>
    public decimal Net => Income - Expense;
}
