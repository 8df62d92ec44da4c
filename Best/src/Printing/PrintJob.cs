using HumanResource.Reports.Development;

namespace Best.Printing;

/// <summary>
/// One document a printer can be asked for, named the same way wherever a print can
/// originate — on the screen, or in the background after a cashier's sale. Both sides
/// of that boundary have to mean the same thing by the same id, or a queued item would
/// print a different receipt than the one the cashier saw.
/// </summary>
public sealed record PrintJob(
    PrintDocumentKind Kind,
    int Id = 0,
    string? BrandColor = null,
    ReportBrand? Letterhead = null)
{
    /// <summary>The test page, which names no document at all.</summary>
    public static PrintJob TestPage { get; } = new(PrintDocumentKind.TestPage);

    /// <summary>
    /// Parses the value that travels in a queue item's descriptor. Refuses the printer
    /// control pages: they are never something anyone queued as work worth keeping, and
    /// a descriptor of one is one a client could fabricate.
    /// </summary>
    public static bool TryParseKind(string? text, out PrintDocumentKind kind) =>
        Enum.TryParse(text, ignoreCase: true, out kind)
        && kind is not (PrintDocumentKind.TestPage or PrintDocumentKind.AlignmentPage);
}
