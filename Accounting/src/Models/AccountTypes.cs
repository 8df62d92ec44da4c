namespace Accounting.Models;

/// <summary>
/// Debit/Credit-normal logic — a Debit balance sits on Assets and Expenses,
/// a Credit balance on Liabilities, Capital and Income.
/// </summary>
public static class AccountTypes
{
    /// <returns><c>true</c> for Asset and Expense — accounts that carry a natural debit balance.</returns>
    public static bool IsDebitNormal(this AccountType type)
        => type is AccountType.Asset or AccountType.Expense;

    /// <returns>
    /// <c>true</c> for Income and Expense — the two nominal types.
    /// Assets, Liabilities and Capital are balance-sheet account types.
    /// </returns>
    public static bool IsNominal(this AccountType type)
        => type is AccountType.Expense or AccountType.Income;

    /// <returns>The display label for the account type.</returns>
    public static string Label(this AccountType type) => type switch
    {
        AccountType.Asset => "Asset",
        AccountType.Liability => "Liability",
        AccountType.Income => "Income",
        AccountType.Expense => "Expense",
        AccountType.Capital => "Capital / Fund",
        _ => type.ToString(),
    };
}
