namespace Best.Api.Contracts;

/// <summary>Create or update a purchase bill with a single set of line amounts (no per-line detail).</summary>
public sealed record PurchaseBillRequest(
    int ProjectId,
    int SupplierId,
    string BillNumber,
    DateTime? BillDate,
    decimal BasicAmount,
    decimal Discount,
    decimal CgstRate,
    decimal SgstRate,
    decimal IgstRate,
    string OtherChargesLabel,
    decimal OtherChargesAmount,
    string Description,
    decimal RoundOff = 0,
    int? StageId = null,
    bool TaxInclusive = false,
    bool TaxEditedManually = false,
    decimal? CgstAmount = null,
    decimal? SgstAmount = null,
    decimal? IgstAmount = null,
    IReadOnlyList<PurchaseBillTaxLineDto>? TaxLines = null,
    bool SeveralRates = false);

/// <summary>One rate section row when a bill uses <see cref="PurchaseBillRequest.SeveralRates"/> (several GST rates).</summary>
public sealed record PurchaseBillTaxLineDto(
    decimal TaxableAmount,
    decimal CgstRate,
    decimal SgstRate,
    decimal IgstRate,
    decimal CgstAmount = 0,
    decimal SgstAmount = 0,
    decimal IgstAmount = 0);
