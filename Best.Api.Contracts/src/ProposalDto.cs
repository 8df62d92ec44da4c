/*
 * Immutable record carrying one proposal's data across the API: identity, optional project or
 * prospect details, payment-stage percentages and amounts, line items and timestamps.
 */
namespace Best.Api.Contracts;

/// <summary>
/// Callers that omit ProgressAmount and CompletionAmount get 0m for both.
/// </summary>
public sealed record ProposalDto(
    int Id,
    string SerialNumber,
    int? ProjectId,
    string? ProjectName,
    string? CustomerName,
    bool IsExpress,
    string? ProspectName,
    string? ProspectPhone,
    string? ProspectLocation,
    DateTime ProposalDate,
    string Status,
    decimal AdvancePercent,
    decimal ProgressPercent,
    decimal CompletionPercent,
    decimal AdvanceAmount,
    decimal Total,
    string? Notes,
    bool ShowBankDetails,
    IReadOnlyList<DocumentLineDto> Lines,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc,
    decimal ProgressAmount = 0m,
    decimal CompletionAmount = 0m);
