/*
 * Builds an auditor's download from one AuditorExtractResult, either as a zip of the supplier
 * bills' scanned documents or as an Excel workbook. AuditorScans reads each scan through
 * PurchaseBillDocumentStore and copies it into its own zip entry. AuditorWorkbook turns the
 * extract's invoices, purchase bills and receipts into three XlsxSheet tabs, each with a totals
 * row, and XlsxWriter renders them. Both return the whole file as a byte array.
 */
using System.IO.Compression;
using Best.Core.Common;
using Contracting.Data;
using Contracting.Models;

namespace Best.Data;

// The Auditor's package: one Excel sheet per table, and every supplier bill's
// scanned document zipped up under the bill's entry number, date and supplier,
// so a spreadsheet row and its document are easy to match.
public static class AuditorScans
{
    public static async Task<byte[]> BuildZipAsync(AuditorExtractResult extract, PurchaseBillDocumentStore store)
    {
        var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive finishes writing the zip, so ToArray must run after this block.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var bill in extract.PurchaseBills.Where(b => b.HasScan))
            {
                // The store is handed a new PurchaseBill that carries only DocumentPath. A null
                // result skips the bill, so the zip can hold fewer entries than there are bills
                // marked HasScan.
                await using var content = store.Open(new PurchaseBill { DocumentPath = bill.DocumentPath });
                if (content is null)
                {
                    continue;
                }
                // Only letters, digits and spaces are kept, so no path separator can reach the
                // entry name. For example, "A/B & Co." becomes "AB  Co".
                var safeSupplier = new string(bill.Supplier.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim();
                // The name is entry number, ISO date and supplier. The extension comes from the
                // uploaded file name, or from the stored path when that name is null.
                var entry = archive.CreateEntry($"{bill.EntryNo} {bill.BillDate:yyyy-MM-dd} {safeSupplier}{Path.GetExtension(bill.DocumentFileName ?? bill.DocumentPath)}");
                await using var target = entry.Open();
                await content.CopyToAsync(target);
            }
        }
        return memory.ToArray();
    }
}

public static class AuditorWorkbook
{
    public static byte[] Build(AuditorExtractResult extract)
        => XlsxWriter.Write(Sheets(extract));

    // One tab only: "Invoices", "PurchaseBills" or "Receipts".
    public static byte[]? BuildSheet(AuditorExtractResult extract, string tab)
    {
        // This maps the tab name to its position in the list Sheets returns: invoices, bills,
        // receipts. Any other name gives null. All three sheets are still built before one is
        // picked.
        var index = tab switch
        {
            "Invoices" => 0,
            "PurchaseBills" => 1,
            "Receipts" => 2,
            _ => -1
        };
        return index < 0 ? null : XlsxWriter.Write(new[] { Sheets(extract)[index] });
    }

    private static List<XlsxSheet> Sheets(AuditorExtractResult extract)
    {
        var invoices = new XlsxSheet("Invoices",
            ["Invoice No", "Date", "Customer", "Customer GSTIN", "Project", "GST charged",
             "Sub total", "CGST", "SGST", "IGST", "Round off", "Total", "Received", "Balance"]);
        foreach (var i in extract.Invoices)
        {
            invoices.Rows.Add([i.InvoiceNo, i.Date, i.Customer, i.CustomerGstin, i.Project, i.GstCharged,
                i.SubTotal, i.Cgst, i.Sgst, i.Igst, i.RoundOff, i.Total, i.Received, i.Balance]);
        }
        // The totals row lines up column by column with the header. Null leaves the text columns
        // blank.
        invoices.Totals =
        [
            "Total", null, null, null, null, null,
            extract.Invoices.Sum(i => i.SubTotal), extract.Invoices.Sum(i => i.Cgst),
            extract.Invoices.Sum(i => i.Sgst), extract.Invoices.Sum(i => i.Igst),
            extract.Invoices.Sum(i => i.RoundOff), extract.Invoices.Sum(i => i.Total),
            extract.Invoices.Sum(i => i.Received), extract.Invoices.Sum(i => i.Balance)
        ];

        var bills = new XlsxSheet("Purchase Bills",
            ["Entry No", "Bill date", "Supplier", "Supplier bill no", "Project", "Customer",
             "Description", "Amount", "Discount", "CGST", "SGST", "IGST", "Other tax / charges", "Other amount",
             "Round off", "Total", "Scan attached"]);
        foreach (var b in extract.PurchaseBills)
        {
            bills.Rows.Add([b.EntryNo, b.BillDate, b.Supplier, b.SupplierBillNo, b.Project, b.Customer,
                b.Description, b.BasicAmount, b.Discount, b.Cgst, b.Sgst, b.Igst,
                b.OtherLabel, b.OtherAmount, b.RoundOff, b.Amount, b.HasScan]);
        }
        // The text column "Other tax / charges" and the "Scan attached" flag get null rather than
        // a sum.
        bills.Totals =
        [
            "Total", null, null, null, null, null, null,
            extract.PurchaseBills.Sum(b => b.BasicAmount), extract.PurchaseBills.Sum(b => b.Discount),
            extract.PurchaseBills.Sum(b => b.Cgst), extract.PurchaseBills.Sum(b => b.Sgst),
            extract.PurchaseBills.Sum(b => b.Igst), null, extract.PurchaseBills.Sum(b => b.OtherAmount),
            extract.PurchaseBills.Sum(b => b.RoundOff), extract.PurchaseBills.Sum(b => b.Amount), null
        ];

        var receipts = new XlsxSheet("Receipts",
            ["Receipt No", "Date", "Customer", "Project", "Invoice", "Mode", "Ref no", "Towards", "Amount"]);
        foreach (var r in extract.Receipts)
        {
            receipts.Rows.Add([r.ReceiptNo, r.Date, r.Customer, r.Project, r.AgainstInvoice,
                r.PaymentMode, r.RefNo, r.Towards, r.Amount]);
        }
        receipts.Totals = ["Total", null, null, null, null, null, null, null, extract.Receipts.Sum(r => r.Amount)];

        return [invoices, bills, receipts];
    }
}
