/*
 * Immutable records describing employee documents: a read view of each document, a list wrapper
 * that carries a number-visibility flag, and an update payload holding only the editable fields.
 */
namespace Best.Api.Contracts;

public sealed record EmployeeDocumentDto(
    int Id,
    string Type,
    string TypeLabel,
    string? Number,
    DateTime? IssueDate,
    DateTime? ValidUntil,
    string? Remarks,
    bool HasFile,
    string? FileName,
    bool IsImage,
    bool IsSuperseded,
    string Expiry,
    DateTime CreatedUtc,
    string? CreatedBy);

/// <summary>
/// CanSeeNumbers is one flag for the whole list, not a per-document setting.
/// </summary>
public sealed record EmployeeDocumentsDto(
    bool CanSeeNumbers,
    IReadOnlyList<EmployeeDocumentDto> Documents);

public sealed record EmployeeDocumentUpdate(
    string? Number,
    DateTime? IssueDate,
    DateTime? ValidUntil,
    string? Remarks);
