using System;

namespace Best.Api.Contracts;

/// <summary>
/// Department as returned to callers.
/// </summary>
public sealed record DepartmentDto(
    int       Id,
    string    SerialNumber,
    string    Code,
    string    Name,
    bool      IsActive,
    DateTime  CreatedUtc,
    DateTime? UpdatedUtc);

/// <summary>
/// Create / update payload for a department.
/// </summary>
public sealed record DepartmentRequest(
    string Code,
    string Name,
    bool   IsActive = true);

/// <summary>
/// Create / update payload for an employee. <see cref="DepartmentId"/> is
/// optional so people who aren't slotted into a department yet can still be
/// onboarded.
/// </summary>
public sealed record EmployeeRequest(
    string     Name,
    int?       DepartmentId   = null,
    string?    Designation    = null,
    string?    Phone          = null,
    string?    Email          = null,
    string?    Address        = null,
    string     EmploymentType = "RegularEmployee",
    string     PayPeriod      = "Monthly",
    decimal    PayRate        = 0m,
    DateTime?  JoinedDate     = null,
    DateTime?  RelievedDate   = null,
    bool       IsActive       = true);
