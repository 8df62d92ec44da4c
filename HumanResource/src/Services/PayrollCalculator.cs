using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>Raised when pay cannot be worked out for a reason a person must
/// be told about - working days per week out of range, or an unknown pay
/// period.</summary>
public sealed class PayrollException(string message) : Exception(message);

/// <summary>One department's line on a pay period's rollup - how many staff
/// it has paid, and the three totals the run adds up to.</summary>
public sealed record DepartmentTotal(
    int? DepartmentId, string DepartmentName, int Employees,
    decimal Gross, decimal Deductions, decimal Net);

/// <summary>The pure part of payroll: no database, so every rule in it can
/// be checked directly instead of through a prepared run.</summary>
public static class PayrollCalculator
{
    /// <summary>Money figures are rounded to two places, halves away from
    /// zero.</summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Basic pay for the period, and the number of days worked that
    /// produced it. Monthly staff are paid in full; daily staff are paid for
    /// every day present; weekly staff are paid the weekly rate for the share
    /// of a working week that was worked.</summary>
    public static (decimal DaysWorked, decimal Pay) BasicEarnings(
        PayPeriod period, decimal rate, decimal daysWorked, int workDaysPerWeek)
    {
        // Checked before the period is looked at, so even a monthly employee with a bad setting
        // fails.
        if (workDaysPerWeek is < 1 or > 7)
        {
            throw new PayrollException("Working days per week must be between 1 and 7.");
        }

        return period switch
        {
            PayPeriod.Monthly => (1m, Round(rate)),
            PayPeriod.Daily => (daysWorked, Round(rate * daysWorked)),
            PayPeriod.Weekly => (Round(daysWorked / workDaysPerWeek),
                Round(rate * daysWorked / workDaysPerWeek)),
            _ => throw new PayrollException($"Unknown pay period {period}."),
        };
    }

    /// <summary>An employee counts for a period when they joined before it
    /// ended and were relieved no earlier than it began; with no relieving
    /// date, the active flag decides.</summary>
    public static bool IsEligible(Employee employee, DateTime periodStart, DateTime periodEnd)
    {
        if (employee.JoinedDate.Date > periodEnd.Date)
        {
            return false;
        }

        var relieved = employee.RelievedDate;
        // A relieving date in the period or after it still counts them, even when the active flag
        // is off.
        return relieved.HasValue ? relieved.GetValueOrDefault().Date >= periodStart.Date : employee.IsActive;
    }

    /// <summary>The first and last day of a month, for the common case of a
    /// pay period that is a calendar month.</summary>
    public static (DateTime Start, DateTime End) MonthOf(DateTime date)
    {
        var start = new DateTime(date.Year, date.Month, 1);
        // The last day is the day before the next month begins, so February and leap years come
        // out right.
        return (start, start.AddMonths(1).AddDays(-1));
    }

    /// <summary>Adds up the lines' amounts by the department of each line,
    /// named departments first and in name order, lines with no department
    /// last.</summary>
    public static List<DepartmentTotal> TotalsByDepartment(
        IEnumerable<PayrollLine> lines, IReadOnlyDictionary<int, string> departmentNames)
    {
        // Lines with no department form one group together under the null key, and a department id
        // missing from the names reads "No department".
        return lines
            .GroupBy(l => l.DepartmentId)
            .Select(g => new DepartmentTotal(
                g.Key,
                g.Key is int department && departmentNames.TryGetValue(department, out var name)
                    ? name : "No department",
                g.Count(),
                g.Sum(l => l.Gross),
                g.Sum(l => l.TotalDeductions),
                g.Sum(l => l.NetPay)))
            .OrderBy(t => !t.DepartmentId.HasValue)
            .ThenBy(t => t.DepartmentName)
            .ToList();
    }
}
