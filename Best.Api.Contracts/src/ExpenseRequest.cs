/*
 * Immutable expense input that holds ids only, with no names, serials, Id or timestamps.
 */
namespace Best.Api.Contracts;

/// <summary>
/// Unlike ExpenseDto, ExpenseDate may be null; the optional trailing fields default the same way.
/// </summary>
public sealed record ExpenseRequest(
    int? ProjectId,
    string Category,
    string Description,
    decimal Amount,
    DateTime? ExpenseDate,
    string PaidTo,
    string PaymentMethod,
    string RefNo,
    string ExpenseType = "ProjectExpense",
    int? CustomerId = null,
    int? ProposalId = null,
    int? SupplierId = null,
    int? PurchaseBillId = null,
    int? StageId = null);
