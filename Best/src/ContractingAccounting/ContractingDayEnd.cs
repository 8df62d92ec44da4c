using Contracting.Models;

namespace Best.ContractingAccounting;

/// <summary>Thrown when a day end cannot go ahead.</summary>
public sealed class DayEndException(string message) : Exception(message);

/// <summary>One line of the day and how it posts to the books.</summary>
public sealed record DayEndLine(
    string Kind,            // receipt | payment
    int SourceId,
    string? Serial,
    string Description,
    PaymentMethod Method,
    decimal Amount,
    string? DebitAccount,
    string? CreditAccount,
    string? Problem)
{
    /// <summary>
    /// Any kind other than "receipt" counts as a payment in the totals.
    /// </summary>
    public bool IsReceipt => Kind == "receipt";
}

/// <summary>The day's lines and what posting them would do; Posted is set once the day has been closed.</summary>
public sealed record DayEndPreview(
    DateTime Date,
    string? YearName,
    IReadOnlyList<DayEndLine> Lines,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> AccountsToCreate,
    DayEnd? Posted)
{
    public decimal ReceiptsTotal => Lines.Where(l => l.IsReceipt).Sum(l => l.Amount);
    public decimal PaymentsTotal => Lines.Where(l => !l.IsReceipt).Sum(l => l.Amount);

    /// <summary>
    /// A day can be posted only once, must have at least one line, and no problem may be
    /// outstanding.
    /// </summary>
    public bool CanPost => Posted is null && Lines.Count > 0 && Problems.Count == 0;
}
