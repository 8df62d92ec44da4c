namespace Best.Api.Contracts;

/// <summary>Employee master record.</summary>
public sealed record EmployeeDto(
    int Id,
    string SerialNumber,
    string Name,
    int? DepartmentId,
    string? DepartmentName,
    string? Designation,
    string? Phone,
    string? Email,
    string? Address,
    string EmploymentType,
    string PayPeriod,
    decimal PayRate,
    DateTime JoinedDate,
    DateTime? RelievedDate,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);
