namespace Accounting.Models;

/// <summary>How the user intends a Contra voucher. It always posts as a Cash↔Bank move; this records the intent for reporting.</summary>
public enum ContraKind
{
    /// <summary>Cash deposited into bank.</summary>
    Deposit = 1,
    /// <summary>Cash withdrawn from bank.</summary>
    Withdrawal = 2,
    /// <summary>Any other cash/bank transfer.</summary>
    Transfer = 3,
}
