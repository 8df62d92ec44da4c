using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>The arithmetic and the database work behind the leave register.
/// A leave's days are the working days between its two dates, inclusive,
/// and the holiday calendar is the only way a holiday is recorded.</summary>
public static class LeaveRules
{
    /// <summary>Every working day from one day to the other, inclusive -
    /// Sundays and the calendar's holidays left out. The business's one idea
    /// of a working day: the leave days, the days a half day uses and the
    /// days it credits its attendance are this enumeration.</summary>
    public static IEnumerable<DateTime> WorkingDays(
        DateTime from, DateTime to, IEnumerable<DateTime>? holidays = null)
    {
        // Holidays are compared by date only, so a holiday stored with a time still matches; a
        // null set leaves only Sundays out.
        HashSet<DateTime>? off = holidays?.Select(h => h.Date).ToHashSet();
        var day = from.Date;

        // A range that ends before it starts yields no day at all, so every count built on this is
        // zero rather than negative.
        while (day <= to.Date)
        {
            if (day.DayOfWeek != DayOfWeek.Sunday && off?.Contains(day) != true)
            {
                yield return day;
            }
            day = day.AddDays(1);
        }
    }

    /// <summary>The leave a request uses: one for each working day, or half a
    /// day for a half day that falls on a working day.</summary>
    public static decimal CountDays(
        DateTime from, DateTime to, bool halfDay, IEnumerable<DateTime>? holidays = null)
    {
        if (!halfDay)
        {
            return WorkingDays(from, to, holidays).Count();
        }
        // A half day is worth 0.5 only if its range holds a working day; a half day on a Sunday or
        // holiday counts 0.
        return WorkingDays(from, to, holidays).Any() ? 0.5m : 0;
    }

    /// <summary>The holidays in the dates, sorted - the ones the leave names
    /// after its range, and the days a leave request is not charged for.</summary>
    public static List<DateTime> HolidaysLeftOut(
        DateTime from, DateTime to, IEnumerable<DateTime>? holidays)
    {
        // Sundays are dropped here, since a holiday on a Sunday was never going to be charged and
        // naming it would mislead.
        return holidays == null
            ? []
            : holidays
                .Select(h => h.Date)
                .Distinct()
                .Where(h => h >= from.Date && h <= to.Date
                    && h.DayOfWeek != DayOfWeek.Sunday)
                .OrderBy(h => h)
                .ToList();
    }

    /// <summary>How many days a leave is, in words. Holidays are left out
    /// and counted: "5 days - 19 Aug, 22 Aug and 25 Aug are holidays".</summary>
    public static string DaysText(
        DateTime from, DateTime to, bool halfDay, IEnumerable<DateTime>? holidays = null)
    {
        var days = CountDays(from, to, halfDay, holidays);
        // "0.#" shows a half day as "0.5 day" and five days as "5 days"; anything up to one reads
        // "day".
        var text = $"{days:0.#} {(days <= 1 ? "day" : "days")}";
        var left = HolidaysLeftOut(from, to, holidays)
            .Select(h => h.ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture))
            .ToList();

        // Three holidays read "19 Aug, 22 Aug and 25 Aug are holidays": all but the last joined by
        // commas, then "and" the last.
        return left.Count switch
        {
            0 => text,
            1 => text + " - " + left[0] + " is a holiday",

            _ => $"{text} - {string.Join(", ", left.Take(left.Count - 1))} and {left[^1]} are holidays"
        };
    }

    /// <summary>The holidays that fall in a range, from the holiday calendar.</summary>
    public static async Task<List<DateTime>> HolidaysAsync(
        HumanResourceDbContext context, DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        var first = from.Date;
        var last = to.Date;

        return await context.Holidays.AsNoTracking()
            .Where(h => h.Date >= first && h.Date <= last)
            .OrderBy(h => h.Date)
            .Select(h => h.Date)
            .ToListAsync(cancellationToken);
    }

    /// <summary>CountDays with the holiday set filled in from the database.</summary>
    public static async Task<decimal> CountDaysAsync(
        HumanResourceDbContext context, DateTime from, DateTime to, bool halfDay,
        CancellationToken cancellationToken = default)
    {
        // A reversed range skips the query and counts zero anyway, since WorkingDays yields
        // nothing.
        var holidays = to.Date >= from.Date
            ? await HolidaysAsync(context, from, to, cancellationToken)
            : null;
        return CountDays(from, to, halfDay, holidays);
    }

    /// <summary>The reasons a request cannot be accepted, kept apart from
    /// the database work.</summary>
    public static List<string> Problems(
        LeaveRequest leave, IEnumerable<DateTime>? holidays = null)
    {
        var problems = new List<string>();

        if (leave.EmployeeId <= 0)
        {
            problems.Add("Pick the employee.");
        }

        // These checks are exclusive, so only the first date problem found is reported; the
        // working-day count runs only once the dates are in order.
        if (leave.ToDate.Date < leave.FromDate.Date)
        {
            problems.Add("The leave cannot end before it starts.");
        }
        else if (leave.HalfDay && leave.ToDate.Date != leave.FromDate.Date)
        {
            problems.Add("A half day is one day only - make From and To the same day.");
        }
        else if (CountDays(leave.FromDate, leave.ToDate, leave.HalfDay, holidays) == 0)
        {
            problems.Add("The leave covers no working day (Sundays and holidays are not counted).");
        }

        return problems;
    }

    /// <summary>The earliest live request the employee already has over
    /// these dates, if there is one.</summary>
    public static async Task<LeaveRequest?> OverlapAsync(
        HumanResourceDbContext context, LeaveRequest leave)
    {
        return await context.LeaveRequests
            .AsNoTracking()
            .Where(l => l.Id != leave.Id
                && l.EmployeeId == leave.EmployeeId
                && (l.Status == LeaveStatus.Applied || l.Status == LeaveStatus.Approved)
                && l.FromDate <= leave.ToDate.Date && l.ToDate >= leave.FromDate.Date)
            .OrderBy(l => l.FromDate)
            .FirstOrDefaultAsync();
    }

    /// <summary>Puts an approved leave into the attendance register: every
    /// working day of the range becomes "on leave", and a half day becomes
    /// "half day". Days that are already on the register are updated, not
    /// doubled up; Sundays and the calendar's holidays are left out, as
    /// everywhere else. The days an earlier approval of the same leave
    /// marked and that it no longer holds are taken off the register.</summary>
    public static async Task<int> ApplyToAttendanceAsync(
        HumanResourceDbContext context, LeaveRequest leave, string user)
    {
        // The rows this leave marked before carry its number in their note.
        var mark = $"On leave {leave.SerialNumber} (";
        var earlier = await context.Attendances
            .Where(a => a.Note != null && a.Note.StartsWith(mark))
            .ToListAsync();

        // Only approved leave marks attendance; any other status clears what an earlier approval
        // marked, writes nothing else and reports zero days.
        if (leave.Status != LeaveStatus.Approved)
        {
            context.Attendances.RemoveRange(earlier);
            await context.SaveChangesAsync();
            return 0;
        }

        var note = $"On leave {leave.SerialNumber} ({LeaveLabel(leave.LeaveType)})";
        var status = leave.HalfDay ? AttendanceStatus.HalfDay : AttendanceStatus.OnLeave;
        // The same holiday calendar as the count is used, so the days marked match the days
        // charged.
        var holidays = await HolidaysAsync(context, leave.FromDate, leave.ToDate);
        var days = WorkingDays(leave.FromDate, leave.ToDate, holidays).ToList();
        // Every row in the range is loaded with its sessions up front, so a day already on the
        // register is updated in place rather than added twice.
        var existing = await context.Attendances
            .Include(a => a.Sessions)
            .Where(a => a.EmployeeId == leave.EmployeeId
                && a.Date >= leave.FromDate.Date && a.Date <= leave.ToDate.Date)
            .ToListAsync();
        var now = DateTime.UtcNow;

        foreach (var day in days)
        {
            var row = existing.FirstOrDefault(a => a.Date.Date == day);
            if (row == null)
            {
                row = new Attendance
                {
                    EmployeeId = leave.EmployeeId,
                    Date = day,
                    SerialNumber = await SerialNumbers.NextAsync(context, "Attendance", "AT"),
                    CreatedUtc = now,
                    CreatedBy = user
                };
                context.Attendances.Add(row);
            }
            else
            {
                row.UpdatedUtc = now;
                row.UpdatedBy = user;
            }

            row.Status = status;
            row.Note = note;
            // Sessions are brought into line after the status changes, so each row's sessions
            // follow its new status.
            row.SyncSessions();
        }

        // Days marked before that the leave no longer holds - outside a shorter window, or another
        // employee's - come off.
        context.Attendances.RemoveRange(
            earlier.Where(a => a.EmployeeId != leave.EmployeeId || !days.Contains(a.Date.Date)));

        // One save covers every day, so the whole range is written together.
        await context.SaveChangesAsync();
        // The count is the working days marked, new and updated alike.
        return days.Count;
    }

    /// <summary>The type, as it reads in an attendance note.</summary>
    public static string LeaveLabel(LeaveType type) => type switch
    {
        LeaveType.Casual => "Casual",
        LeaveType.Sick => "Sick",
        LeaveType.Earned => "Earned",
        LeaveType.CompOff => "Comp off",
        _ => "Loss of pay"
    };
}
