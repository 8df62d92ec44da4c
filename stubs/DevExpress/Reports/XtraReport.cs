// Stands in for DevExpress.XtraReports.UI.XtraReport and DevExpress.XtraReports.IReport: a report is its
// bands, paper, margins and data source; it can be filled and exported to PDF (through PDFsharp), shown as
// HTML by DxReportViewer, saved to and loaded from a layout XML file, and printed. Printing hands the PDF to
// the machine's print command (lp) where there is one, and otherwise writes it into the print folder.
using System.Diagnostics;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraReports
{
    /// <summary>What the report viewer shows.</summary>
    public interface IReport
    {
        string? DisplayName { get; }
        void ExportToPdf(Stream stream, PdfExportOptions? options = null);
    }
}

namespace DevExpress.XtraReports.UI
{
    public class XtraReport : XRControl, IReport, IDisposable
    {
        public XtraReport()
        {
            Bands = new BandCollection(this);
        }

        public BandCollection Bands { get; }
        public DXPaperKind PaperKind { get; set; } = DXPaperKind.Letter;
        public bool Landscape { get; set; }
        public DXMargins Margins { get; set; } = new();
        public string? DisplayName { get; set; }
        public string? DataMember { get; set; }
        public string? DataSourceSchema { get; set; }
        public FormattingRuleSheet FormattingRuleSheet { get; } = new();
        public bool ShowPrintStatusDialog { get; set; } = true;
        public bool ShowPrintMarginsWarning { get; set; } = true;

        [NotSaved] public object? DataSource { get; set; }

        /// <summary>Where a print goes when the machine has no print command: a folder of PDF files.</summary>
        public static string PrintFolder { get; set; } = Path.Combine(Path.GetTempPath(), "printed-reports");

        internal override IEnumerable<XRControl> ChildControls => Bands;

        public void BeginInit() { }

        public void EndInit() { }

        /// <summary>The report filled from its data source and laid out on pages.</summary>
        internal List<PrintedPage> CreatePages() => ReportEngine.Run(this);

        public void ExportToPdf(Stream stream, PdfExportOptions? options = null) =>
            PdfWriter.Write(CreatePages(), DisplayName ?? Name ?? "Report", stream);

        public void ExportToPdf(string path, PdfExportOptions? options = null)
        {
            using var file = File.Create(path);
            ExportToPdf(file, options);
        }

        /// <summary>The filled pages as HTML, for the viewer.</summary>
        internal string ExportToHtmlPages() => HtmlWriter.Write(CreatePages());

        public void SaveLayoutToXml(string path)
        {
            using var file = File.Create(path);
            SaveLayoutToXml(file);
        }

        public void SaveLayoutToXml(Stream stream) => LayoutXml.Save(this, stream);

        public void LoadLayoutFromXml(string path)
        {
            using var file = File.OpenRead(path);
            LoadLayoutFromXml(file);
        }

        public void LoadLayoutFromXml(Stream stream) => LayoutXml.Load(this, stream);

        /// <summary>
        /// Prints the report as a PDF: to the named printer (or the default one) through the lp command where
        /// the machine has it, else into <see cref="PrintFolder"/>.
        /// </summary>
        public async Task PrintAsync(string printerName, CancellationToken cancellationToken = default)
        {
            using var pdf = new MemoryStream();
            ExportToPdf(pdf);
            var lp = new[] { "/usr/bin/lp", "/usr/local/bin/lp" }.FirstOrDefault(File.Exists);
            if (lp is not null)
            {
                var start = new ProcessStartInfo(lp) { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
                if (!string.IsNullOrWhiteSpace(printerName)) { start.ArgumentList.Add("-d"); start.ArgumentList.Add(printerName); }
                start.ArgumentList.Add("-t");
                start.ArgumentList.Add(DisplayName ?? "Report");
                using var process = Process.Start(start)!;
                pdf.Position = 0;
                await pdf.CopyToAsync(process.StandardInput.BaseStream, cancellationToken);
                process.StandardInput.Close();
                var error = await process.StandardError.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"The printer refused the report: {error.Trim()}");
                return;
            }
            Directory.CreateDirectory(PrintFolder);
            var name = string.Concat((DisplayName ?? "Report").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var path = Path.Combine(PrintFolder, $"{name}_{DateTime.Now:yyyyMMdd-HHmmss-fff}.pdf");
            await File.WriteAllBytesAsync(path, pdf.ToArray(), cancellationToken);
        }

        public override void Dispose() => DataSource = null;
    }
}
