/*
 * Declares two immutable positional records that hold flattened invoice and purchase-bill values,
 * with equality based on all their fields.
 */
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>
/// OtherCharges is the only optional parameter and defaults to 0, so callers may omit it and place
/// it last.
/// </summary>
public sealed record InvoiceExtractRow(
    string InvoiceNo, DateTime Date, string Customer, string CustomerGstin, string Project,
    bool GstCharged, decimal SubTotal, decimal Cgst, decimal Sgst, decimal Igst, decimal RoundOff,
    decimal Total, decimal Received, decimal Balance, decimal OtherCharges = 0);

/// <summary>
/// Customer, OtherLabel, DocumentPath and DocumentFileName may be null, while every amount is a
/// non-null decimal.
/// </summary>
public sealed record PurchaseBillExtractRow(
    int Id, string EntryNo, DateTime BillDate, string Supplier, string SupplierBillNo, string Project,
    string? Customer, string Description, decimal BasicAmount, decimal Discount, decimal Cgst, decimal Sgst,
    decimal Igst, string? OtherLabel, decimal OtherAmount, decimal RoundOff, decimal Amount,
    bool HasScan, string? DocumentPath, string? DocumentFileName);
