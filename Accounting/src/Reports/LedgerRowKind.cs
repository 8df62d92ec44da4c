/*
 * Tags ledger report rows, including month totals and an Empty marker, numbered 0–5.
 */
namespace Accounting.Reports;

public enum LedgerRowKind
{
    Opening = 0,
    Item = 1,
    MonthTotal = 2,
    Closing = 3,
    Total = 4,
    Empty = 5,
}
