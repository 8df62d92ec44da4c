namespace Contracting.Data;

/// <summary>
/// One read-only line on the "Day Book" — a day's totals of the four counted voucher flows.
/// </summary>
/// <param name="Date">The business date.</param>
/// <param name="PurchaseBills">The day's purchase bill total.</param>
/// <param name="Sales">The day's sales total.</param>
/// <param name="Receipts">The day's receipt total.</param>
/// <param name="Expenses">The day's expense total.</param>
public sealed record DayBookRow(
    DateTime Date,
    decimal PurchaseBills,
    decimal Sales,
    decimal Receipts,
    decimal Expenses)
{
    /// <summary>
    /// NET cash flow of the day — <c>PurchaseBills</c> NEGATIVE (an outflow),
    /// <c>Sales</c> EXCLUDED. <c>Receipts − Expenses − PurchaseBills</c>.
    /// </summary>
    public decimal NetCashFlow => Receipts - Expenses - PurchaseBills;
}
