namespace Accounting.Models;

/// <summary>One journal voucher as posted through the service — plain inputs,
/// no persistence types.</summary>
public sealed record VoucherRequest(
    VoucherType Type,
    DateTime Date,
    IReadOnlyList<VoucherLineRequest> Lines,
    string? Narration = null,
    string? ReferenceNo = null,
    VoucherSource Source = VoucherSource.Manual,
    string? SourceRef = null,
    string? LegacyId = null);

/// <summary>
/// Plain amounts for each line; no debit/credit balance across lines is checked here. Null
/// CostCentreId means no cost centre.
/// </summary>
public sealed record VoucherLineRequest(int AccountHeadId, decimal Debit, decimal Credit, string? Narration = null, int? CostCentreId = null);
