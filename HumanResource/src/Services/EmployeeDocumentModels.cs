using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>A document could not be recorded as asked.</summary>
public sealed class EmployeeDocumentException(string message) : Exception(message);

/// <summary>What to record against an employee as a document.</summary>
/// <param name="File">The document's file, if one was chosen.</param>
public sealed record NewEmployeeDocument(
    EmployeeDocumentType Type,
    string? Number,
    DateTime? IssueDate,
    DateTime? ValidUntil,
    string? Remarks,
    Stream? File = null,
    string? FileName = null);

/// <summary>
/// A document together with the employee who holds it and where it stands on expiry.
/// </summary>
public sealed record ExpiringDocument(
    EmployeeDocument Document,
    string EmployeeSerial,
    string EmployeeName,
    DocumentExpiryState State,
    int DaysLeft);
