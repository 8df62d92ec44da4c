/*
 * Request line where only AccountHeadId is required; amounts default to zero and the rest to null.
 */
namespace Best.Api.Contracts;

public sealed record VoucherLineRequestDto(
    int AccountHeadId,
    decimal Amount = 0,
    decimal Debit = 0,
    decimal Credit = 0,
    string? Narration = null,
    int? CostCentreId = null
);
