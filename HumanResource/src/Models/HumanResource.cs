using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace HumanResource.Models;

/// <summary>
/// Base for HR records without a serial number — Id plus the audit
/// columns (CreatedUtc, CreatedBy, UpdatedUtc, UpdatedBy).
/// </summary>
public abstract class HrRecord
{
    public int Id { get; set; }

    public DateTime CreatedUtc { get; set; }

    [StringLength(256)] public string? CreatedBy { get; set; }

    public DateTime? UpdatedUtc { get; set; }

    [StringLength(256)] public string? UpdatedBy { get; set; }
}

/// <summary>
/// Audited HR master — a serial-numbered entity plus the audit user
/// columns.
/// </summary>
public abstract class HrEntity : SerialEntity
{
    /// <summary>
    /// These columns add the user audit fields; the id, serial and timestamps come from
    /// SerialEntity.
    /// </summary>
    [StringLength(256)] public string? CreatedBy { get; set; }

    [StringLength(256)] public string? UpdatedBy { get; set; }
}

/// <summary>Entitlement level configured per leave type — how often a
/// balance refresh credits the employee's allocation.</summary>
public enum LeaveEntitlementLevel { None, Annual, Monthly, Weekly }

#if OTHER_VERSIONS // another version of LeaveStatus; the callers use Models/Enums.cs
/// <summary>Lifecycle of a leave application.</summary>
public enum LeaveStatus { Applied, Approved, Rejected, Cancelled }
#endif

/// <summary>The kind of leave rule.</summary>
public enum LeaveRuleType
{
    /// <summary>
    /// Stored as the enum's numeric value by position, so reorder or insert only at the end.
    /// </summary>
    LeaveSummaryReport,
    FutureLeaveBlocked,
    ApprovedLeaveThenLopPreference,
    LeaveTypeCountInPeriod,
    LeaveApplicationTimeWindow,
    LeaveTypeCombinationLimit,
    LeaveDaysInPeriod,
    MinimumApplyTime,
    MinimumTaskHoursForLeave,
}

/// <summary>A leave application by one employee for a date range,
/// with the decision recorded on it.</summary>
public class LeaveRequest : HrEntity
{
    public int EmployeeId { get; set; }

    public Employee? Employee { get; set; }

    public LeaveType LeaveType { get; set; } = LeaveType.Casual;

    public DateTime FromDate { get; set; }

    public DateTime ToDate { get; set; }

    public bool HalfDay { get; set; }

    /// <summary>
    /// Decimal so a half day can be held, for example a single half-day gives 0.5; nothing here
    /// computes it from the dates.
    /// </summary>
    public decimal Days { get; set; }

    [StringLength(200)] public string? Reason { get; set; }

    public LeaveStatus Status { get; set; } = LeaveStatus.Applied;

    [StringLength(200)] public string? DecisionNote { get; set; }

    public DateTime? DecidedOn { get; set; }

    [StringLength(256)] public string? DecidedBy { get; set; }
}
