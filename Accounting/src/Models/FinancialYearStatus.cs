/*
 * Marks a financial year Open (1) or Closed (2); zero names neither.
 */
namespace Accounting.Models;

public enum FinancialYearStatus
{
    Open = 1,
    Closed = 2,
}
