using Microsoft.EntityFrameworkCore;
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// Rows and loader for the Auditor's Extract: an invoice register, a purchase
/// bill register and a receipt register for one period. Pure read-only; no
/// file I/O happens here.
/// </summary>
// Left out of the build: BillingRegisterRepository.cs holds the version of these two rows that
// the callers read (GstCharged/SubTotal/Balance, EntryNo/SupplierBillNo/HasScan); see README.
#if AUDITOR_EXTRACT_OWN_ROWS
public sealed record InvoiceExtractRow(
    string InvoiceNo, DateTime Date, string Customer, string CustomerGstin,
    string Project, bool IncludesGst, decimal BasicAmount,
    decimal Cgst, decimal Sgst, decimal Igst, decimal RoundOff, decimal Total,
    decimal Received, decimal Outstanding, decimal OtherCharges);

/// <summary>
/// DocumentPath and DocumentFileName stay nullable and are passed through as they are, unlike the
/// text fields, which become empty strings.
/// </summary>
public sealed record PurchaseBillExtractRow(
    int BillId, string BillNo, DateTime BillDate,
    string Supplier, string VendorInvoiceNo, string Project, string Customer,
    string Description, decimal BasicAmount, decimal Discount,
    decimal Cgst, decimal Sgst, decimal Igst,
    string OtherChargesLabel, decimal OtherCharges, decimal RoundOff, decimal Amount,
    bool HasDocument, string? DocumentPath, string? DocumentFileName);

#endif

/// <param name="RefNo">
/// The receipt's own reference — Receipt.RefNo.
/// </param>
/// <param name="Towards">
/// The narration written against this receipt when it was taken — Receipt.Remarks.
/// </param>
public sealed record ReceiptExtractRow(
    string ReceiptNo, DateTime Date,
    string Customer, string Project, string AgainstInvoice,
    string PaymentMode,
    string RefNo, string Towards, decimal Amount);

public sealed class AuditorExtractResult
{
    /// <summary>
    /// Always midnight of the first day, never the caller's time of day.
    /// </summary>
    public DateTime From { get; init; }
    /// <summary>
    /// The last day included, inclusive. This is not the exclusive end used in the queries.
    /// </summary>
    public DateTime To { get; init; }
    public List<InvoiceExtractRow> Invoices { get; init; } = [];
    public List<PurchaseBillExtractRow> PurchaseBills { get; init; } = [];
    public List<ReceiptExtractRow> Receipts { get; init; } = [];

    /// <summary>
    /// The totals are recomputed from the lists on each read. An empty list gives 0.
    /// </summary>
    public decimal InvoiceTotal => Invoices.Sum(i => i.Total);
    /// <summary>
    /// Only CGST, SGST and IGST are summed. Round-off and other charges are left out of this
    /// figure.
    /// </summary>
    public decimal InvoiceGst => Invoices.Sum(i => i.Cgst + i.Sgst + i.Igst);
    public decimal PurchaseTotal => PurchaseBills.Sum(b => b.Amount);
    public decimal ReceiptTotal => Receipts.Sum(r => r.Amount);
}

/// <summary>
/// Loads the Auditor's Extract. AsNoTracking — this is a pure read-out.
///
/// Receipts are filtered by their own ReceiptDate, consistent with InvoiceDate
/// for invoices and BillDate for bills, so a receipt whose linked invoice was
/// raised in an earlier period still appears in this period's list.
/// </summary>
public static class AuditorExtract
{
    public static async Task<AuditorExtractResult> LoadAsync(
        ContractingDbContext context, DateTime from, DateTime to)
    {
        // The range is half-open: start is midnight of the first day and end is midnight after the
        // last day, so every time on the last day counts. For example, from 1 Apr 14:30 to 30 Apr
        // gives start 1 Apr 00:00 and end 1 May 00:00. If to falls before from, every list comes
        // back empty.
        var start = from.Date;
        var end   = to.Date.AddDays(1);

        // Ordering by Id after the date keeps rows that share a date in the same order on every
        // run.
        var invoices = await context.Invoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Project)
            .Include(i => i.Receipts)
            .Where(i => i.InvoiceDate >= start && i.InvoiceDate < end)
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id)
            .ToListAsync();

        // Supplier, project and the project's customer are loaded, so the names can be read
        // without further queries. A missing one becomes an empty string below.
        var bills = await context.PurchaseBills.AsNoTracking()
            .Include(b => b.Supplier)
            .Include(b => b.Project).ThenInclude(p => p!.Customer)
            .Where(b => b.BillDate >= start && b.BillDate < end)
            .OrderBy(b => b.BillDate).ThenBy(b => b.Id)
            .ToListAsync();

        var receipts = await context.Receipts.AsNoTracking()
            .Include(r => r.Project).ThenInclude(p => p!.Customer)
            .Include(r => r.Customer)
            .Include(r => r.Invoice)
            .Where(r => r.ReceiptDate >= start && r.ReceiptDate < end)
            .OrderBy(r => r.ReceiptDate).ThenBy(r => r.Id)
            .ToListAsync();

        // To is set from to.Date rather than end, so the result reports the last day actually
        // covered.
        return new AuditorExtractResult
        {
            From = start,
            To = to.Date,

            Invoices = invoices.Select(i => new InvoiceExtractRow(
                i.SerialNumber,
                i.InvoiceDate,
                i.Customer?.Name ?? string.Empty,
                string.IsNullOrWhiteSpace(i.CustomerGstin) ? "NIL" : i.CustomerGstin,
                i.Project?.Name ?? string.Empty,
                i.IncludesGst,
                i.SubTotal,
                i.CgstAmount,
                i.SgstAmount,
                i.IgstAmount,
                i.RoundOff,
                i.TotalAmount,
                i.AmountReceived,
                i.AmountOutstanding,
                i.OtherChargesAmount)).ToList(),

            PurchaseBills = bills.Select(b => new PurchaseBillExtractRow(
                b.Id,
                b.SerialNumber,
                b.BillDate,
                b.Supplier?.Name ?? string.Empty,
                b.BillNumber ?? string.Empty,
                b.Project?.Name ?? string.Empty,
                b.Project?.Customer?.Name ?? string.Empty,
                b.Description ?? string.Empty,
                b.BasicAmount,
                b.Discount,
                b.CgstAmount,
                b.SgstAmount,
                b.IgstAmount,
                b.OtherChargesLabel ?? string.Empty,
                b.OtherChargesAmount,
                b.RoundOff,
                b.Amount,
                b.HasDocument,
                b.DocumentPath,
                b.DocumentFileName)).ToList(),

            Receipts = receipts.Select(r => new ReceiptExtractRow(
                r.SerialNumber,
                r.ReceiptDate,
                r.PayerCustomer?.Name ?? string.Empty,
                r.Project?.Name ?? string.Empty,
                r.Invoice?.SerialNumber ?? string.Empty,
                r.PaymentMethod.ToString(),
                r.RefNo ?? string.Empty,
                r.Remarks ?? string.Empty,
                r.Amount)).ToList()
        };
    }
}
