using DevExpress.XtraReports.UI;

namespace Best.Printing;

/// <summary>Prints a report.</summary>
public interface IReportPrinter
{
    /// <summary>Prints the report.</summary>
    Task PrintAsync(XtraReport report, string? printerName, CancellationToken cancellationToken);
}
