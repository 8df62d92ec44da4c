/*
 * Immutable records for receipts: one holds the fields a caller supplies, and the other adds an
 * id, serial numbers, names and timestamps.
 */
using System;

namespace Best.Api.Contracts;

/// <summary>
/// Amount is the only value without a null or default, and ShowBankDetails defaults to true.
/// </summary>
public sealed record ReceiptRequest(
    int? ProjectId,
    int? InvoiceId,
    decimal Amount,
    string? PaymentMethod,
    DateTime? ReceiptDate,
    string? RefNo,
    string? Remarks,
    bool ShowBankDetails = true,
    int? CustomerId = null,
    int? ProposalId = null);

/// <summary>
/// Unlike the request, ReceiptDate here cannot be null.
/// </summary>
public sealed record ReceiptDto(
    int Id,
    string SerialNumber,
    int? ProjectId,
    string? ProjectName,
    string CustomerName,
    int? InvoiceId,
    string? InvoiceSerial,
    decimal Amount,
    string? PaymentMethod,
    DateTime ReceiptDate,
    string? RefNo,
    string? Remarks,
    bool ShowBankDetails,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc,
    int? CustomerId = null,
    int? ProposalId = null,
    string? ProposalSerial = null);
