using DevExpress.XtraReports.UI;
using Best.Components.Pages.ContractingModule;
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Components.Pages.PointOfSaleModule;
using PointOfSale;
using Contracting;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Drawing;
using HumanResource.Reports;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale.Data;
using PointOfSale.Models;
using System.Drawing;

namespace Best.Printing;

/// <summary>
/// Builds the printable report for a queued document on the server. Each document is
/// regenerated from its own row, so it does not depend on the request that queued it.
/// </summary>
public class DocumentReportBuilder
{
    private readonly IDbContextFactory<ContractingDbContext> _dbFactory;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Services is optional. Without it a Point of Sale job cannot be built, and
    /// <see cref="BuildAsync"/> returns <see langword="null"/> for it.
    /// </summary>
    public DocumentReportBuilder(IDbContextFactory<ContractingDbContext> dbFactory,
        IServiceProvider? services = null)
    {
        _dbFactory = dbFactory;
        // The null-forgiving operator only silences the warning; the field can still hold null, so
        // every use goes through a null check.
        _services = services!;
    }

    /// <summary>
    /// Builds the report for one job, or <see langword="null"/> when the document no longer
    /// exists or the kind of document cannot be built.
    /// </summary>
    public virtual async Task<BuiltDocument?> BuildAsync(PrintJob job,
        CancellationToken cancellationToken = default)
    {
        // A test page needs no database row, so it is built before any context is opened.
        if (job.Kind == PrintDocumentKind.TestPage)
        {
            return new BuiltDocument(TestPageReport(), "TestPage", FileName("Printer", "TestPage"));
        }

        // Sale bills live in the Point of Sale database and are handled before the contracting
        // context is created, which would otherwise be opened and never used.
        if (job.Kind == PrintDocumentKind.SaleBill)
        {
            return await SaleBillAsync(job, cancellationToken);
        }

        await using ContractingDbContext db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        // The company profile is read once and shared by every contracting document kind below.
        CompanyProfile company = await CompanySettings.GetAsync(db);

        switch (job.Kind)
        {
            case PrintDocumentKind.Proposal:
            {
                // AsNoTracking keeps the read-only load cheap; the includes must cover everything
                // the report prints, since the context is disposed before the report renders.
                Proposal? proposal = await db.Proposals.AsNoTracking()
                    .Include(p => p.Project).ThenInclude(p => p.Customer)
                    .Include(p => p.Lines)
                    .FirstOrDefaultAsync(p => p.Id == job.Id, cancellationToken);

                return proposal is null
                    ? null
                    : new BuiltDocument(DocumentReports.Proposal(proposal, company, job.BrandColor),
                        proposal.SerialNumber, FileName("Proposal", proposal.SerialNumber));
            }

            case PrintDocumentKind.Invoice:
            {
                Invoice? invoice = await db.Invoices.AsNoTracking()
                    .Include(i => i.Project)
                    .Include(i => i.Customer)
                    .Include(i => i.Lines)
                    .Include(i => i.Receipts)
                    .FirstOrDefaultAsync(i => i.Id == job.Id, cancellationToken);

                return invoice is null
                    ? null
                    : new BuiltDocument(DocumentReports.Invoice(invoice, company, job.BrandColor),
                        invoice.SerialNumber, FileName("Invoice", invoice.SerialNumber));
            }

            case PrintDocumentKind.Receipt:
            {
                Receipt? receipt = await db.Receipts.AsNoTracking()
                    .Include(r => r.Project).ThenInclude(p => p.Customer)
                    .Include(r => r.Customer)
                    .Include(r => r.Invoice)
                    .FirstOrDefaultAsync(r => r.Id == job.Id, cancellationToken);

                return receipt is null
                    ? null
                    : new BuiltDocument(DocumentReports.Receipt(receipt, company, job.BrandColor),
                        receipt.SerialNumber, FileName("Receipt", receipt.SerialNumber));
            }

            // Any other kind returns null, just as a deleted document does, so the caller cannot
            // tell the two apart.
            default:
                return null;
        }
    }

    /// <summary>A Point of Sale bill, carrying the development centre's letterhead.</summary>
    private async Task<BuiltDocument?> SaleBillAsync(PrintJob job, CancellationToken cancellationToken)
    {
        // Point of Sale may be missing or disabled; there is nothing to print then.
        if (_services?.GetService<PointOfSaleFeature>() is not { Enabled: true } ||
            _services.GetService<IDbContextFactory<PointOfSaleDbContext>>() is not { } posFactory)
        {
            return null;
        }

        // The job normally carries the letterhead; otherwise it is resolved here.
        HumanResource.Reports.Development.ReportBrand? brand = job.Letterhead;

        // Resolving the letterhead needs scoped services, so a scope is created for it alone and
        // disposed straight after.
        if (brand is null)
        {
            using IServiceScope scope = _services.CreateScope();
            brand = await DevelopmentLetterhead.GetAsync(scope.ServiceProvider, null);
        }

        await using PointOfSaleDbContext db = await posFactory.CreateDbContextAsync(cancellationToken);

        // The serial is read first so that a deleted bill returns null before the report is built,
        // and it names the file.
        string? serial = await db.SaleBills.AsNoTracking()
            .Where(b => b.Id == job.Id).Select(b => b.SerialNumber)
            .FirstOrDefaultAsync(cancellationToken);

        if (serial is null)
        {
            return null;
        }

        // The report can still come back null, for example if the bill vanishes between the two
        // reads.
        XtraReport? report = await PosReports.SaleBillAsync(db, job.Id, brand);

        return report is null ? null : new BuiltDocument(report, serial, FileName("SaleBill", serial));
    }

    /// <summary>
    /// Builds the document and exports it to PDF off the calling thread, returning the bytes
    /// and a file name, or <see langword="null"/> when the document could not be built.
    /// </summary>
    public virtual async Task<(byte[] Pdf, string FileName)?> BuildPdfAsync(PrintJob job,
        CancellationToken cancellationToken = default)
    {
        using BuiltDocument? built = await BuildAsync(job, cancellationToken);
        if (built is null)
        {
            return null;
        }

        // Export runs on the thread pool, but the token only stops it before it starts; an export
        // already running goes on to the end.
        byte[] pdf = await Task.Run(() =>
        {
            using (MemoryStream stream = new())
            {
                built.Report.ExportToPdf(stream, new DevExpress.XtraPrinting.PdfExportOptions());
                return stream.ToArray();
            }
        }, cancellationToken);

        // A display name set by the report takes precedence over the built file name, and it is
        // not sanitised here.
        string name = string.IsNullOrWhiteSpace(built.Report.DisplayName)
            ? built.FileName : built.Report.DisplayName;

        return (pdf, name + ".pdf");
    }

    /// <summary>
    /// A filesystem-safe name for a fetched document, e.g. <c>Invoice_INV-2026-014</c>.
    /// Characters that are invalid in file names are replaced by spaces.
    /// </summary>
    public static string FileName(string kind, string serial)
    {
        string raw = kind + "_" + serial;

        // Each invalid character becomes a space, e.g. kind "Receipt" with serial "R/7" gives
        // "Receipt_R 7" on a platform where '/' is invalid.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            raw = raw.Replace(c, ' ');
        }

        // Trim drops spaces only at the ends, so a serial made of nothing but invalid characters
        // leaves "Kind_".
        return raw.Trim();
    }

    /// <summary>A one-page A4 sheet that confirms direct printing works.</summary>
    public static XtraReport TestPageReport()
    {
        XtraReport report = new()
        {
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
            Margins = new DXMargins(80f, 80f, 80f, 80f),
        };

        DetailBand band = new()
        {
            HeightF = 200f,
        };

        band.Controls.Add(new XRLabel
        {
            Text = "Printer test page",
            Font = new DXFont("Arial", 20f, DXFontStyle.Bold),
            BoundsF = new RectangleF(0f, 0f, 600f, 40f),
        });

        band.Controls.Add(new XRLabel
        {
            Text = $"If you can read this, direct printing works.\nPrinted {DateTime.Now:dd MMM yyyy HH:mm} from the server computer.",
            Font = new DXFont("Arial", 11f),
            Multiline = true,
            BoundsF = new RectangleF(0f, 50f, 600f, 60f),
        });

        report.Bands.Add(band);

        return report;
    }
}

/// <summary>
/// One prepared document, ready to print or export. Disposing releases the report.
/// </summary>
public sealed class BuiltDocument(DevExpress.XtraReports.UI.XtraReport report, string serialNumber,
    string fileName) : IDisposable
{
    public DevExpress.XtraReports.UI.XtraReport Report { get; } = report;

    public string SerialNumber { get; } = serialNumber;

    public string FileName { get; } = fileName;

    /// <summary>
    /// The report is owned by this object; callers must not use Report after disposal.
    /// </summary>
    public void Dispose() => Report.Dispose();
}
