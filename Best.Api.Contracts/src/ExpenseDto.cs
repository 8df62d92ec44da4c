/*
 * Immutable expense record that carries customer, supplier and purchase-bill ids alongside their
 * display name or serial.
 */
namespace Best.Api.Contracts;

/// <summary>
/// The trailing parameters are optional; when they are omitted, ExpenseType is "ProjectExpense" and
/// every link field is null.
/// </summary>
public sealed record ExpenseDto(
    int Id,
    string SerialNumber,
    int? ProjectId,
    string ProjectName,
    string Category,
    string Description,
    decimal Amount,
    DateTime ExpenseDate,
    string PaidTo,
    string PaymentMethod,
    string RefNo,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc,
    string ExpenseType = "ProjectExpense",
    int? CustomerId = null,
    string? CustomerName = null,
    int? ProposalId = null,
    int? SupplierId = null,
    string? SupplierName = null,
    int? PurchaseBillId = null,
    string? PurchaseBillSerial = null,
    int? StageId = null);
