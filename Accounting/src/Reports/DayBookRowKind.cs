/*
 * Tags day book rows as opening, entry, closing or total, numbered 0–3.
 */
namespace Accounting.Reports;

public enum DayBookRowKind
{
    Opening = 0,
    Entry = 1,
    Closing = 2,
    Total = 3,
}
