/*
 * Carries one project's money figures as decimal amounts, plus a flag for whether the quote is
 * confirmed.
 */
namespace Best.Api.Contracts;

public sealed record ProjectProfitDto(
    decimal Quoted,
    bool QuotedConfirmed,
    decimal Invoiced,
    decimal Received,
    decimal Outstanding,
    decimal Expenses,
    decimal PurchaseBills,
    decimal TotalCost,
    decimal Profit,
    decimal MarginPercent,
    decimal CashPosition
);
