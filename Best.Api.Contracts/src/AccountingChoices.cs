namespace Best.Api.Contracts;

/// <summary>
/// The fixed, canonical value set of the account master's type and cash/bank flag.
///   Asset · Liability · Income · Expense · Capital
/// </summary>
public static class AccountingChoices
{
    /// <summary>
    /// Arrays are mutable despite readonly, so any caller writing an element changes the canonical
    /// set for everyone.
    /// </summary>
    public static readonly string[] AccountTypes = ["Asset", "Liability", "Income", "Expense", "Capital"];

    /// <summary>
    /// None · Cash · Bank.
    /// </summary>
    public static readonly string[] CashBankKinds = ["None", "Cash", "Bank"];
}
