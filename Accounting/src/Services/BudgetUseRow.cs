using Accounting.Models;

namespace Accounting.Services;

/// <summary>
/// How a planned line is standing up against what has actually been spent in the real ledger.
/// </summary>
public sealed record BudgetUseRow(BudgetLine Line, string Module, string Code, string Account, AccountType Type, string CostCentre, decimal Allocated, decimal Used, decimal ExpectedByNow)
{
    /// <summary>
    /// Expense and income run opposite ways. An expense goes off track by being used past its allocation,
    /// and income by falling short of its target.
    /// </summary>
    public bool IsIncome => Type == AccountType.Income;

    /// <summary>
    /// This goes negative once Used passes Allocated: a deficit for an expense, money above target
    /// for income.
    /// </summary>
    public decimal Remaining => Allocated - Used;

    /// <summary>
    /// A zero allocation gives 0 instead of dividing by zero. Example: 1234 used of 5000 is 24.68,
    /// shown as 24.7.
    /// </summary>
    public decimal Percent => Allocated == 0 ? 0 : Math.Round(Used * 100 / Allocated, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Zero use always means NotStarted, even when something was expected by now. Income can never
    /// be Over and an expense can never be Reached. An expense used exactly to its allocation is
    /// still OnTrack.
    /// </summary>
    public BudgetState State => Used == 0 ? BudgetState.NotStarted
        : IsIncome
            ? Used >= Allocated ? BudgetState.Reached
                : Used < ExpectedByNow ? BudgetState.Watch : BudgetState.OnTrack
            : Used > Allocated ? BudgetState.Over
                : Used > ExpectedByNow ? BudgetState.Watch : BudgetState.OnTrack;

    /// <summary>
    /// One honest sentence per line.
    /// </summary>
    public string Indication => State switch
                                 {
                                     BudgetState.NotStarted => IsIncome ? "Nothing received yet" : "Not used yet",
                                     BudgetState.Over => $"Deficit {Used - Allocated:N2} - over the allocation",
                                     BudgetState.Reached => Used > Allocated
                                         ? $"Surplus {Used - Allocated:N2} - above the target" : "Target reached",
                                     BudgetState.Watch => IsIncome
                                         ? $"Behind by {ExpectedByNow - Used:N2} for this time of year"
                                         : $"Ahead by {Used - ExpectedByNow:N2} for this time of year",
                                     _ => IsIncome ? $"{Remaining:N2} still to come" : $"{Remaining:N2} left",
                                 };
}
