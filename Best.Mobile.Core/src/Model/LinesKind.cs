namespace Best.Mobile.Core.Model;

/// <summary>How a detail window's LINES grid is laid out and computed.</summary>
public enum LinesKind
{
    /// The standard document window: quantity and price per line, and the total with discount.
    Document,
    /// A bare amount per line - just the total.
    VoucherAmount,
    /// Debit/credit per line - totals and the difference.
    VoucherDebitCredit
}
