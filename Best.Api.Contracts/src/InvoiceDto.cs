using System;
using System.Collections.Generic;
using Best.Api.Contracts;

namespace Best.Api.Contracts;

/// <summary>
/// Server-to-client invoice shape. Every member from InterState onward is optional, so callers that
/// stop at UpdatedUtc still compile and get plain CGST + SGST, tax-exclusive, fixed-rate values
/// with no other charges, no round-off and no manual tax edits. AdjustedReceiptIds defaults to null
/// rather than an empty list, so readers must treat null and empty alike. Money fields are decimal,
/// so a paisa figure like 0.10 adds exactly with no binary drift.
/// </summary>
public sealed record InvoiceDto(
    int Id,
    string SerialNumber,
    int ProjectId,
    string ProjectName,
    int CustomerId,
    string CustomerName,
    string? CustomerGstin,
    DateTime InvoiceDate,
    bool IncludesGst,
    decimal CgstPercent,
    decimal SgstPercent,
    decimal SubTotal,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal TotalAmount,
    decimal AmountReceived,
    decimal AmountOutstanding,
    string? Notes,
    bool ShowBankDetails,
    IReadOnlyList<DocumentLineDto> Lines,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc,
    // Inter-state invoices use a single IGST element instead of CGST + SGST
    // (IGST = CGST + SGST). These are all optional/defaulted so every existing
    // construction site keeps compiling without passing them.
    bool InterState = false,
    decimal IgstPercent = 0m,
    decimal IgstAmount = 0m,
    // Catch-all charges added beyond Sub Total + tax + round off — emails,
    // training, packing etc. Label + amount, printed as its own row, folded
    // into the invoice total.
    string? OtherChargesLabel = null,
    decimal OtherChargesAmount = 0m,
    // Tax-inclusive (composite) invoice: the entered line amounts already INCLUDE
    // tax, so nothing is added on top — the saved TotalAmount equals the subtotal.
    bool TaxInclusive = false,
    // Each line quotes its own CGST/SGST/IGST %, no fixed rates — what a customer
    // purchase order sometimes does. Per-line percents are on Line.CgstPercent etc.
    bool SeveralRates = false,
    // Whole-rupee round-off (the "R/o" subtrahend on a purchase order): an amount
    // added to or deducted from the bill; the total is rounded to the nearest rupee.
    decimal RoundOff = 0m,
    // Monthly invoice → the payment receipt ids it is adjusted against (the
    // "Particulars" of the Return Payment entries). Empty on every other invoice.
    IReadOnlyList<int>? AdjustedReceiptIds = null,
    // The tax fields were typed by hand rather than left for the app to derive
    // from the percentages.
    bool TaxEditedManually = false);
