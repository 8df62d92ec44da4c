namespace Contracting.Models;

/// <summary>
/// A contract's costs by cost class: Project, Supplier, Direct, Administrative and
/// Advertisement. The five classes sum to the contract's total cost.
/// </summary>
public sealed record ExpenseBreakdown(
    decimal Project,
    decimal Supplier,
    decimal Direct,
    decimal Administrative,
    decimal Advertisement)
{
    /// <summary>Sum of the five classes - the contract's total cost.</summary>
    public decimal Total => Project + Supplier + Direct + Administrative + Advertisement;

    /// <summary>No cost posted on the contract.</summary>
    public static ExpenseBreakdown Empty { get; } = new(0, 0, 0, 0, 0);
}
