namespace Best.Api.Contracts;

/// <summary>
/// Daily attendance, with optional hours &amp; note.
/// </summary>
public sealed record AttendanceRequest(
    int EmployeeId,
    DateTime? Date = null,
    string Status = "Present",
    decimal? Hours = null,
    string? Note = null,
    int? ProjectId = null);

/// <summary>Attendance row as returned to the client.</summary>
public sealed record AttendanceDto(
    int Id,
    string SerialNumber,
    int EmployeeId,
    string EmployeeName,
    DateTime Date,
    string Status,
    decimal? Hours,
    string? Note,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc,
    int? ProjectId = null);
