namespace Best.Printing;

/// <summary>
/// The outcome of one direct-print attempt, shaped so a cashier's toast can say something
/// true: either the report printed on the named printer, or it did not and the reason is
/// concrete enough to act on ("printer is offline", "no parameter field named FromDate")
/// rather than DevExpress's raw exception text.
/// </summary>
public sealed record PrintResult(bool Success, string? Reason = null, string? PrinterUsed = null)
{
    /// <summary>
    /// Success always carries the printer used and never a reason.
    /// </summary>
    public static PrintResult Ok(string printer) => new(true, PrinterUsed: printer);

    /// <summary>
    /// Failure always carries a reason and never a printer name.
    /// </summary>
    public static PrintResult Failed(string reason) => new(false, Reason: reason);
}
