/*
 * Fills DevExpress reports with one sample invoice and checks named controls: the title, the
 * totals rows, the hidden schedule, the bank text and the brand colour, then checks that a PDF
 * export starts with the %PDF header. The second test points ReportTemplates at temporary user and
 * bundled folders and writes an edited receipt layout and an unreadable proposal file there. It
 * then checks that user copies are made, that the edited receipt font is used, and that the broken
 * proposal falls back to the built-in layout.
 */
using Contracting.Reports;
using DevExpress.XtraReports.UI;

namespace Contracting.Tests;

public class DocumentReportTests
{
    private static DocumentReportData Invoice() => new()
    {
        Title = "TAX INVOICE", CompanyName = "Sri Builders", AddressLines = "12 Main Road\nMadurai", ToText = "To: Ravi",
        MetaText = "Invoice No: I0001", BrandColor = "#1E6B52",
        Lines = [new() { Description = "FOUNDATION", IsSectionHeader = true }, new() { SlNo = "1", Description = "Footings", Measurement = "10 cu. mt.", Rate = "5,000.00", Amount = "50,000.00" }],
        Totals = [new("Subtotal", "50,000.00"), new("TOTAL AMOUNT", "59,000.00", true)],
        AmountInWords = "Rupees Fifty Nine Thousand Only", BankDetails = "Account No: 123"
    };

    [Fact]
    public void A_document_report_prints_the_letterhead_lines_and_the_sections_that_are_set()
    {
        // No file exists for this layout name, and the report is expected to use its built-in
        // layout.
        using var report = ReportTemplates.Create<InvoiceXtraReport>("NoSuchLayout");
        report.SetData(Invoice());

        Assert.Equal("TAX INVOICE", report.FindControl("titleLabel", true)!.Text);
        // One table row is expected for each of the two Totals entries.
        Assert.Equal(2, ((XRTable)report.FindControl("totalsTable", true)!).Rows.Count);
        Assert.False(report.FindControl("scheduleTable", true)!.Visible);
        // The label is expected to put the heading "Bank Details" on its own line above the given
        // text.
        Assert.Equal("Bank Details\nAccount No: 123", report.FindControl("bankDetailsLabel", true)!.Text);
        Assert.Equal(System.Drawing.ColorTranslator.FromHtml("#1E6B52"), report.FindControl("brandBand", true)!.BackColor);
        using var pdf = new MemoryStream();
        report.ExportToPdf(pdf);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf.ToArray(), 0, 4));
    }

    [Fact]
    public void An_edited_layout_copy_wins_over_the_built_in_one_and_a_broken_one_is_passed_over()
    {
        var folder = Directory.CreateTempSubdirectory("contracting-layouts").FullName;
        (ReportTemplates.UserFolder, ReportTemplates.BundledFolder) = (Path.Combine(folder, "user"), Path.Combine(folder, "bundled"));
        Directory.CreateDirectory(ReportTemplates.BundledFolder);
        using (var starter = new ReceiptXtraReport())
        {
            // A title font of 20 marks this layout, so the later check can tell that the saved
            // copy was loaded.
            starter.FindControl("titleLabel", true)!.Font = new System.Drawing.Font("Arial", 20);
            ReportTemplates.Export(starter, Path.Combine(ReportTemplates.BundledFolder, "Receipt.repx"));
        }
        // The proposal file is unreadable as a layout, and Create is expected to pass over it.
        File.WriteAllText(Path.Combine(ReportTemplates.BundledFolder, "Proposal.repx"), "not a layout");
        // Copies the bundled layouts into the user folder, and the receipt copy is checked for
        // below.
        ReportTemplates.EnsureUserCopies();
        Assert.True(File.Exists(Path.Combine(ReportTemplates.UserFolder, "Receipt.repx")));

        using var receipt = ReportTemplates.Create<ReceiptXtraReport>("Receipt");
        using var proposal = ReportTemplates.Create<ProposalXtraReport>("Proposal");
        receipt.SetData(Invoice());

        Assert.Equal(20f, receipt.FindControl("titleLabel", true)!.Font.Size);
        Assert.Equal(string.Empty, receipt.DataMember);
        // With the broken file passed over, the built-in layout's title, PROPOSAL, is expected.
        Assert.Equal("PROPOSAL", proposal.FindControl("titleLabel", true)!.Text);
        Directory.Delete(folder, true);
    }
}
