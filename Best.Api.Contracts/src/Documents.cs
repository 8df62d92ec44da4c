/*
 * Declares two immutable positional records that only carry data: an invoice request with tax
 * settings and document lines, and an advance receipt.
 */
using System;
using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// Every parameter after Lines has a default, so callers can leave it out; the three tax amounts
/// default to null, which is kept apart from zero.
/// </summary>
public sealed record InvoiceRequest(
    int ProjectId,
    string? CustomerGstin,
    DateTime? InvoiceDate,
    bool IncludesGst,
    decimal CgstPercent,
    decimal SgstPercent,
    string? Notes,
    bool ShowBankDetails,
    IReadOnlyList<DocumentLineRequest> Lines,
    bool InterState = false,
    decimal IgstPercent = 0,
    string? OtherChargesLabel = null,
    decimal OtherChargesAmount = 0,
    bool TaxInclusive = false,
    bool SeveralRates = false,
    IReadOnlyList<int>? AdjustedReceiptIds = null,
    bool TaxEditedManually = false,
    decimal? CgstAmount = null,
    decimal? SgstAmount = null,
    decimal? IgstAmount = null);

/// <summary>
/// Only Remarks may be null.
/// </summary>
public sealed record AdvanceReceiptDto(int Id, string SerialNumber, DateTime ReceiptDate, decimal Amount, string? Remarks);
