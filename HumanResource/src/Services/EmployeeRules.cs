/*
 * Checks that need no database. Each Problems method builds a new list of messages for one
 * Employee, Department or Attendance record, and an empty list means the record passes. The checks
 * do not stop at the first failure, so all problems are reported together.
 */
using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>The rules for an employee record. Validation that does not need the
/// database lives here.</summary>
public static class EmployeeRules
{
    public static List<string> Problems(Employee employee)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(employee.Name)) problems.Add("The Name is required.");
        if (employee.PayRate < 0) problems.Add("The Pay Rate cannot be negative.");
        // Only the date parts are compared, so a relieved date on the joined day passes whatever
        // its time of day.
        if (employee.RelievedDate is { } relieved && relieved.Date < employee.JoinedDate.Date)
            problems.Add("The relieved date cannot be before the joined date.");
        if (employee.RelievedDate is not null && employee.IsActive)
            problems.Add("An employee with a relieved date cannot be active - untick Active, or clear the relieved date.");
        return problems;
    }

    public static string Display(Employee employee) => employee.SerialNumber + " - " + employee.Name;
}

public static class DepartmentRules
{
    public static List<string> Problems(Department department)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(department.Code)) problems.Add("The Code is required.");
        if (string.IsNullOrWhiteSpace(department.Name)) problems.Add("The Name is required.");
        return problems;
    }
}

public static class AttendanceRules
{
    public static List<string> Problems(Attendance attendance, DateTime today)
    {
        var problems = new List<string>();
        if (attendance.EmployeeId <= 0) problems.Add("Pick the employee.");
        // Only the date part of each side counts, so any time on today is accepted and only a
        // later day is refused.
        if (attendance.Date.Date > today.Date) problems.Add("Attendance cannot be marked for a future day.");
        // Both ends are inclusive: 0 and 24 pass, while -1 or 25 fail.
        if (attendance.Hours is < 0 or > 24) problems.Add("Hours must be between 0 and 24.");
        if (attendance.Status == AttendanceStatus.Absent && attendance.Hours is > 0)
            problems.Add("An absent day cannot have hours worked.");
        return problems;
    }
}
