using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services.Development;

/// <summary>
/// Reminders for the progress reports whose due date falls inside a window:
/// any non-completed report due within the next few days.
///
/// Read-only: it never writes.
/// </summary>
public static class ProgressReminders
{
    public const int DefaultDaysAhead = 7;

    public sealed record Reminder(
        int Id, string Serial, int TraineeId, string Trainee, string Plan,
        int ReportNo, DateTime? DueDate, DateTime? SentOn, DateTime? ReceivedOn,
        string Supervisor, int DaysLeft)
    {
        // A completed report is never here by construction, so the three
        // stages below cover every row.

        /// <summary>Past the due date.</summary>
        public bool IsOverdue => DaysLeft < 0;

        /// <summary>
        /// For example, -3 gives "3 overdue".
        /// </summary>
        public string DaysText => DaysLeft < 0 ? $"{-DaysLeft} overdue"
            : DaysLeft == 0 ? "today"
            : $"in {DaysLeft}";

        /// <summary>Where it stands, in the words the grid shows.</summary>
        public string Stage => ReceivedOn is not null ? "Received - to complete"
            : SentOn is not null ? "Sent - awaiting"
            : "Not sent";
    }

    /// <summary>
    /// Open reports due by the end of the window, nearest first. Overdue
    /// ones are still reminders - chasing them is most of the point.
    /// </summary>
    public static async Task<List<Reminder>> LoadAsync(
        HumanResource.Data.HumanResourceDbContext context, HashSet<int>? visible,
        DateTime today, int daysAhead, int? departmentId = null)
    {
        // The window runs from any past date up to today plus daysAhead. For example, the 1st with
        // 7 days gives the 8th, and a report due at midnight on the 8th is included.
        var until = today.AddDays(daysAhead);
        // Null means no trainee filter. An empty set means no trainees, so nothing comes back.
        var ids = visible?.ToList();

        // Ordering happens in the database, and the mapping below keeps that order.
        var rows = await context.ProgressReports.AsNoTracking()
            .Where(r => r.CompletedOn == null
                        && r.DueDate != null
                        && r.DueDate <= until
                        && (ids == null || ids.Contains(r.TraineeId))
                        && (departmentId == null
                            || r.Trainee!.Employee!.DepartmentId == departmentId))
            .OrderBy(r => r.DueDate)
            .Select(r => new
            {
                r.Id, r.SerialNumber, r.TraineeId,
                Trainee = r.Trainee!.Employee!.Name,
                Plan = r.DevelopmentPlan.SerialNumber,
                r.ReportNo, r.DueDate, r.SentOn, r.ReceivedOn,
                Supervisor = r.Trainee!.Supervisor == null
                    ? string.Empty : r.Trainee.Supervisor.Name,
            })
            .ToListAsync();

        // DueDate!.Value holds because the query drops rows with no due date. The day count takes
        // the due date's midnight minus today and truncates toward zero, so if today carries a
        // time of day, a report due tomorrow can come out as 0.
        return rows
            .Select(r => new Reminder(r.Id, r.SerialNumber, r.TraineeId, r.Trainee,
                r.Plan, r.ReportNo, r.DueDate, r.SentOn, r.ReceivedOn,
                r.Supervisor, (int)(r.DueDate!.Value.Date - today).TotalDays))
            .ToList();
    }
}
