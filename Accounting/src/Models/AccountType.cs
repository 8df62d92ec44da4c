/*
 * Lists five account types, Asset = 1 through Capital = 5; zero names none.
 */
namespace Accounting.Models;

public enum AccountType
{
    Asset = 1,
    Liability,
    Income,
    Expense,
    Capital,
}
