/*
 * Names three reference kinds, Cash, Bank and Head, numbered 0 to 2.
 */
namespace Accounting.Import;

public enum PlannedRefKind
{
    Cash,
    Bank,
    Head,
}
