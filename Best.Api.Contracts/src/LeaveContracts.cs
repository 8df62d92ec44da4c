/*
 * Leave request shapes: the submitted record leaves most fields optional with defaults, and the
 * returned record adds identifiers, employee name, day count, decision details and timestamps.
 */
using System;

namespace Best.Api.Contracts;

public sealed record LeaveRequestRequest(
    int EmployeeId,
    string LeaveType = "Casual",
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    bool     HalfDay = false,
    string Status = "Applied",
    string? Reason = null,
    string? DecisionNote = null);

/// <summary>
/// Unlike the submitted record, both dates here are non-nullable.
/// </summary>
public sealed record LeaveRequestDto(
    int     Id,
    string  SerialNumber,
    int     EmployeeId,
    string  EmployeeName,
    string  LeaveType,
    DateTime FromDate,
    DateTime ToDate,
    bool     HalfDay,
    decimal  Days,
    string   Status,
    string?  Reason,
    string?  DecisionNote,
    DateTime? DecidedOn,
    string?  DecidedBy,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);
