namespace Accounting.Models;

/// <summary>
/// Whether a ledger account is a cash book, a bank account, or neither. Cash/Bank accounts drive
/// the Receipt &amp; Payment (cash flow) report and can't be plain group placeholders — you post to them.
/// </summary>
public enum CashBankKind
{
    /// <summary>
    /// None is zero, so an account with this unset counts as neither cash nor bank.
    /// </summary>
    None = 0,
    Cash = 1,
    Bank = 2,
}
