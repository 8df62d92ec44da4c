/*
 * Immutable voucher line holding debit, credit and amount separately, with an optional cost
 * centre.
 */
namespace Best.Api.Contracts;

public sealed record VoucherLineDto(
    int AccountHeadId,
    string AccountName,
    decimal Debit,
    decimal Credit,
    decimal Amount,
    string Narration,
    int? CostCentreId
);
