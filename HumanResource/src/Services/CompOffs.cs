/*
 * Works out each employee's comp-off position: non-absent attendance on a holiday date earns days,
 * and approved and applied comp-off leave counts as used and pending. BalancesAsync loads
 * holidays, matching attendance, comp-off leaves and employees in separate queries and combines
 * them in memory. LeaveProblemAsync runs it for a single employee to check whether a request fits
 * the free balance. HolidayOnAsync looks up a holiday by calendar day.
 */
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services
{
    /// <summary>
    /// The single, shared rule for comp-off: a comp-off is earned by working on a holiday, and
    /// spent by being on leave.
    /// </summary>
    public static class CompOffs
    {
        /// <summary>Per employee: which worked holidays aren't used up by approved leave yet?</summary>
        public static async Task<List<CompOffBalance>> BalancesAsync(
            HumanResourceDbContext context, int? employeeId = null, int? exceptLeaveId = null,
            CancellationToken cancellationToken = default)
        {
            var holidays = await context.Holidays.AsNoTracking()
                .Select(h => new { h.Date, h.Name }).ToListAsync(cancellationToken);
            // The time part is dropped, so the attendance filter and the name lookup compare
            // calendar days only.
            var dates = holidays.Select(h => h.Date.Date).ToList();

            // With no holidays the attendance query is skipped, and nobody earns anything.
            var worked = dates.Count == 0
                ? []
                : await context.Attendances.AsNoTracking()
                    .Where(a => dates.Contains(a.Date) && a.Status != AttendanceStatus.Absent
                        && (employeeId == null || a.EmployeeId == employeeId))
                    .Select(a => new { a.EmployeeId, a.Date, a.Status })
                    .ToListAsync(cancellationToken);

            // Rejected and cancelled requests are ignored. Leaving out exceptLeaveId stops a saved
            // request from counting against itself when it is edited.
            var leaves = await context.LeaveRequests.AsNoTracking()
                .Where(l => l.LeaveType == LeaveType.CompOff
                    && (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.Applied)
                    && (employeeId == null || l.EmployeeId == employeeId)
                    && (exceptLeaveId == null || l.Id != exceptLeaveId))
                .Select(l => new { l.EmployeeId, l.Status, l.Days })
                .ToListAsync(cancellationToken);

            // Grouping by day keeps the first name when two holidays share a date; a plain
            // ToDictionary would throw on the duplicate key.
            var names = holidays.GroupBy(h => h.Date.Date).ToDictionary(g => g.Key, g => g.First().Name);
            var result = new List<CompOffBalance>();
            var employees = await context.Employees.AsNoTracking().Include(e => e.Department)
                .Where(e => employeeId == null || e.Id == employeeId)
                .ToListAsync(cancellationToken);
            foreach (var employee in employees.OrderBy(e => e.SerialNumber))
            {
                var mine = worked.Where(w => w.EmployeeId == employee.Id).OrderBy(w => w.Date).ToList();
                // For example, a full day on one holiday and a half day on another earns 1.5.
                decimal earned = mine.Sum(w => w.Status == AttendanceStatus.HalfDay ? 0.5m : 1m);
                decimal used = leaves.Where(l => l.EmployeeId == employee.Id && l.Status == LeaveStatus.Approved).Sum(l => l.Days);
                decimal pending = leaves.Where(l => l.EmployeeId == employee.Id && l.Status == LeaveStatus.Applied).Sum(l => l.Days);
                // Employees with nothing earned, used or pending are left out, so callers treat a
                // missing entry as zero.
                if (earned <= 0 && used <= 0 && pending <= 0) continue;
                // The detail reads like "Name (05 Jan, half)", one entry per worked holiday in
                // date order.
                result.Add(new CompOffBalance(employee.Id, employee.SerialNumber, employee.Name,
                    employee.Department?.Name, earned, used, pending,
                    string.Join(", ", mine.Select(w => $"{names.GetValueOrDefault(w.Date.Date)} ({w.Date:dd MMM}{(w.Status == AttendanceStatus.HalfDay ? ", half" : string.Empty)})"))));
            }
            return result;
        }

        /// <summary>
        /// Refuses a comp-off request that is bigger than the employee's free balance (excluding
        /// the leave being edited, which is how an already-saved request doesn't cost itself).
        /// </summary>
        public static async Task<string?> LeaveProblemAsync(
            HumanResourceDbContext context, LeaveRequest leave, decimal days,
            CancellationToken cancellationToken = default)
        {
            // Requests that are not comp-off, are rejected or cancelled, or have no employee yet
            // pass without a message.
            if (leave.LeaveType != LeaveType.CompOff || leave.Status is LeaveStatus.Rejected or LeaveStatus.Cancelled
                || leave.EmployeeId <= 0)
                return null;
            // A new request (Id 0) excludes nothing. For example, a balance of 1.5 and a request
            // for 2 days returns the message.
            var balance = (await BalancesAsync(context, leave.EmployeeId, leave.Id == 0 ? null : leave.Id,
                cancellationToken)).FirstOrDefault()?.Balance ?? 0;
            return days > balance
                ? $"This employee has {balance:0.#} comp-off day(s) left - a comp-off is earned by working on a holiday (see Comp-off)."
                : null;
        }

        public static Task<Holiday?> HolidayOnAsync(HumanResourceDbContext context, DateTime date,
            CancellationToken cancellationToken = default)
        {
            var day = date.Date;
            // Matches only holidays whose stored Date equals midnight of the given day.
            return context.Holidays.AsNoTracking().FirstOrDefaultAsync(h => h.Date == day, cancellationToken);
        }
    }
}
