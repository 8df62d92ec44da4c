using DevExpress.XtraReports.UI;

namespace Best.Printing;

/// <summary>
/// The seam the service prints through, so a test can observe a print WITHOUT a printer -
/// the same reason <see cref="IPrinterCatalog"/> exists for enumeration.
/// </summary>
public interface IReportPrinter
{
    /// <param name="printerName">
    /// The installed printer to use. Blank or whitespace uses the machine's default printer.
    /// </param>
    Task PrintAsync(XtraReport report, string printerName, CancellationToken cancellationToken);
}

/// <summary>
/// The default printer: DevExpress' own <c>PrintAsync</c>, without the print status dialog
/// or the margins warning.
/// </summary>
public sealed class DevExpressReportPrinter : IReportPrinter
{
    public Task PrintAsync(XtraReport report, string printerName, CancellationToken cancellationToken)
    {
        // These dialogs are turned off because the print runs on a server with nobody there to
        // close them.
        report.ShowPrintStatusDialog = false;
        report.ShowPrintMarginsWarning = false;

        // An empty name makes DevExpress use the default printer. The cancellation token is not
        // passed on, so a print that has started cannot be cancelled from here.
        return string.IsNullOrWhiteSpace(printerName)
            ? report.PrintAsync("", default)
            : report.PrintAsync(printerName, default);
    }
}
