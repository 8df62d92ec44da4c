namespace Accounting.Services;

/// <summary>The current standing of an expense budget against what's been spent so far this period.</summary>
public enum BudgetState
{
    /// <summary>
    /// Starts at 1, so a zero value is not a valid budget state.
    /// </summary>
    NotStarted = 1,
    OnTrack,
    Watch,
    Over,
    Reached,
}
