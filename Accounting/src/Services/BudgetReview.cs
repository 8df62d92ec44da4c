using System.Linq;

namespace Accounting.Services;

/// <summary>
/// The comparison between the planned figures and what has been posted, with the accounts that
/// carry no budget and the actual and planned surplus or deficit.
/// </summary>
public sealed record BudgetReview(IReadOnlyList<BudgetUseRow> Rows, IReadOnlyList<ModuleAccountRow> Unbudgeted,
    decimal Income, decimal Expense)
{
    /// <summary>What the costs are expected to come to across the expense rows.</summary>
    public decimal ExpenseAllocated => Rows.Where(r => !r.IsIncome).Sum(r => r.Allocated);

    /// <summary>
    /// Every row whose type is not Income counts here as expense. These totals come only from
    /// budgeted rows, while Surplus uses the Income and Expense passed in.
    /// </summary>
    public decimal ExpenseUsed => Rows.Where(r => !r.IsIncome).Sum(r => r.Used);

    /// <summary>
    /// What the production is expected to earn
    /// </summary>
    public decimal IncomeTarget => Rows.Where(r => r.IsIncome).Sum(r => r.Allocated);

    /// <summary>
    /// A row counts as income only when its type is Income. PlannedSurplus compares this target's
    /// total with ExpenseAllocated.
    /// </summary>
    public decimal IncomeReceived => Rows.Where(r => r.IsIncome).Sum(r => r.Used);

    /// <summary>What has actually been received less what has actually been spent.</summary>
    public decimal Surplus => Income - Expense;

    /// <summary>Planned income less planned costs.</summary>
    public decimal PlannedSurplus => IncomeTarget - ExpenseAllocated;
}
