/*
 * Records carrying a voucher, with its header fields, lines and reversal link, and a request to
 * reverse one.
 */
namespace Best.Api.Contracts;

public sealed record VoucherDto(
    int Id, string SerialNumber, string VoucherType, DateTime Date,
    int? SettlementHeadId, string? SettlementHeadName,
    int? CounterHeadId,    string? CounterHeadName,
    decimal Amount, string? Narration, string? ReferenceNo, int? CostCentreId,
    string Status, IReadOnlyList<VoucherLineDto> Lines,
    DateTime CreatedUtc, DateTime? UpdatedUtc,
    bool IsReversal = false, int? ReversalOfId = null);

/// <summary>
/// Both fields are optional and default to null, so the request can be sent with neither set.
/// </summary>
public sealed record ReverseVoucherRequest(DateTime? Date = null, string? Reason = null);
