/*
 * Immutable records that carry a proposal's input fields and the shape of one document line.
 */
namespace Best.Api.Contracts;

/// <summary>
/// ProjectId and every prospect field are nullable, so a request can arrive without them.
/// </summary>
public sealed record ProposalRequest(
    int? ProjectId,
    bool IsExpress,
    string? ProspectName,
    string? ProspectPhone,
    string? ProspectLocation,
    DateTime? ProposalDate,
    string? Status,
    decimal AdvancePercent,
    decimal ProgressPercent,
    decimal CompletionPercent,
    string? Notes,
    bool ShowBankDetails,
    IReadOnlyList<DocumentLineRequest> Lines);

/// <summary>
/// GstPercent is zero when a caller leaves it out, and Amount is held as given, not computed here.
/// </summary>
public sealed record DocumentLineDto(
    int Id,
    int SortOrder,
    bool IsSectionHeader,
    string Description,
    decimal Quantity,
    string? Unit,
    decimal Rate,
    decimal Amount,
    decimal GstPercent = 0m);
