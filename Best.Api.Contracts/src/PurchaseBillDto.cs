using System;
using System.Collections.Generic;
namespace Best.Api.Contracts;

// Detail / edit shape for a purchase bill — the row plus its metadata footer.
// TaxLines is the bill's own per-rate tax decomposition — the lines it was saved with.
// SeveralRates tells the client whether "several rates on the bill" was on when the bill was
// saved.
public sealed record PurchaseBillDto(
    int Id,
    string? SerialNumber,
    int ProjectId,
    string? ProjectName,
    int SupplierId,
    string? SupplierName,
    string? BillNumber,
    DateTime BillDate,
    decimal BasicAmount,
    decimal Discount,
    decimal TaxableAmount,
    decimal CgstRate,
    decimal CgstAmount,
    decimal SgstRate,
    decimal SgstAmount,
    decimal IgstRate,
    decimal IgstAmount,
    string? OtherChargesLabel,
    decimal OtherChargesAmount,
    decimal Amount,
    string? Description,
    bool HasDocument,
    string? DocumentFileName,
    string? DocumentUrl,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc,
    decimal RoundOff = 0m,
    int? StageId = null,
    bool TaxInclusive = false,
    bool TaxEditedManually = false,
    IReadOnlyList<PurchaseBillTaxLineDto>? TaxLines = null,
    bool SeveralRates = false);
