/*
 * Immutable record describing one ID card: its status and deactivation details, links to the cards
 * it covers or replaces, return and fee data, and an Overdue flag.
 */
namespace Best.Api.Contracts;

public sealed record IdCardDto(
    int Id,
    string CardNumber,
    string CardType,
    DateTime IssueDate,
    string Status,
    string? DeactivationReason,
    string? ReasonNote,
    DateTime? DeactivatedDate,
    string? CoversCardNumber,
    string? ReplacesCardNumber,
    DateTime? ReturnBy,
    decimal? ReplacementFee,
    bool Overdue);
