/*
 * Builds one printable DevExpress report for a chosen development report kind from the HR
 * database, with a heading that reflects the filter. It first normalises the filter into a date
 * window and a department, works out the subtitle, and defines a trainee query that most kinds
 * reuse as their scope. A switch then runs the EF Core queries for the kind. Each case projects in
 * SQL, finishes the rows as records in memory, sorts them and hands them to the local Sheet
 * helper, which forwards them to Reports.Sheet with the shared subtitle and brand. Not every kind
 * applies the visible set and department filter the same way, so each case states its own scope.
 */
using System.Collections;
using Best.Core.Entry;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Documents;
using HumanResource.Models;
using HumanResource.Services.Development;
using HumanResource.Shared;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

public static partial class DevelopmentReportCatalog
{
    /// <summary>Build the report and the sheet's heading.</summary>
    public static async Task<XtraReport> BuildAsync(
        HumanResourceDbContext db,
        DevelopmentReportKind kind,
        ReportFilter filter,
        string? brand,
        HashSet<int>? visible,
        DateTime today)
    {
        // The visible set is copied to a list so queries can test membership with Contains and
        // have it translated to SQL. A null set stays null, which every query below reads as "no
        // restriction". An empty set gives an empty list, which matches no trainee.
        var ids = visible?.ToList();
        // A null department id means the report covers all departments. Both the trainee scope and
        // the subtitle test it for null separately.
        var dept = filter.DepartmentId;
        // Taking Date drops any time of day the filter carries, so 5 Jan 14:30 becomes 5 Jan
        // 00:00. Rows stamped earlier on the first day are still included.
        var from = filter.From.Date;
        // Truncated the same way as the start, so the exclusive bound below is built from midnight
        // of the last day.
        var to = filter.To.Date;
        // Upper bound is exclusive at midnight after "to", so rows stamped any time on the last
        // day still fall inside; comparing against "to" itself would lose that day's timed
        // entries.
        var toEnd = to.AddDays(1);
        // The department name is read only when a department filter is set. FirstOrDefaultAsync
        // gives null when the id matches no row, and the subtitle then leaves out the department
        // part instead of printing an empty name.
        var departmentName = dept is null
            ? null
            : await db.Departments.Where(d => d.Id == dept).Select(d => d.Name).FirstOrDefaultAsync();

        // Which heading form applies comes from the kind: a period prints "From ... to ...", a
        // dated kind prints only the due-by date, and the rest print today's date.
        var (period, dated, deptScope) = Uses(kind);
        // Parts are joined by three spaces after dropping nulls, so with no department the
        // subtitle is just the date phrase with no trailing gap.
        var subtitle = string.Join("   ", new[]
        {
            period ? $"From {from.ToString(D)} to {to.ToString(D)}"
                : dated ? $"Due by {to.ToString(D)}" : $"As on {today.ToString(D)}",
            deptScope && departmentName is not null ? $"Department: {departmentName}" : null,
        }.Where(s => s is not null));

        // This query is the shared trainee scope: a null visible set means no restriction, and a
        // department filter applies only when one is given. Kinds that filter through it inherit
        // both rules.
        var trainees = db.Trainees.AsNoTracking()
            .Where(t => (ids == null || ids.Contains(t.Id))
                        && (dept == null || t.Employee!.DepartmentId == dept));
        // Left as a query so each use composes into its own SQL as a subquery instead of loading
        // the ids first.
        var traineeIds = trainees.Select(t => t.Id);

        // Every case returns its sheet directly. Only the default case leaves without a report, so
        // the local Sheet function after the switch is reached only through the calls made inside
        // the cases.
        switch (kind)
        {
            // Trainees on a development plan.
            case DevelopmentReportKind.TraineesOnDevelopment:
            {
                // All active plans are loaded with milestones and matched per trainee in memory,
                // since the current plan and its achieved total are worked out by PlanLibrary, not
                // in SQL.
                var plans = await db.DevelopmentPlans.AsNoTracking().Include(p => p.Milestones)
                    .Where(p => p.IsActive).ToListAsync();
                // Names are looked up by id for supervisor and coach; an id with no employee row
                // gives null through GetValueOrDefault instead of throwing.
                var names = await db.Employees.AsNoTracking()
                    .ToDictionaryAsync(e => e.Id, e => e.Name);
                // Only active trainees in the shared scope are read. Missing navigations are
                // turned into placeholder text inside the SQL projection, so the in-memory step
                // never sees a null department, track or position name. A trainee with no
                // department is grouped under "(no department)".
                var rows = (await trainees.Where(t => t.IsActive)
                        .Select(t => new
                        {
                            t.Id,
                            Department = t.Employee!.Department == null
                                ? "(no department)" : t.Employee.Department.Name,
                            t.Employee.Name, t.Employee.SerialNumber,
                            Track = t.Track == null ? "" : t.Track.Name,
                            Current = t.CurrentPosition == null ? "" : t.CurrentPosition.Title,
                            Target = t.TargetPosition == null ? "" : t.TargetPosition.Title,
                            t.SupervisorId, t.CoachId,
                        })
                        .ToListAsync())
                    .Select(t =>
                    {
                        // Current may return null when a trainee has no active plan; the plan and
                        // achieved columns are then left empty.
                        var now = PlanLibrary.Current(plans.Where(p => p.TraineeId == t.Id).ToList());
                        // A missing plan and a plan whose MaxPoints is zero both give zero here.
                        // That zero guards the division below and leaves Achieved empty instead of
                        // raising a divide-by-zero error.
                        var shown = now?.MaxPoints ?? 0;
                        // Achieved is the plan's achieved total as a percentage of its MaxPoints,
                        // rounded to two places. For example, 37 of 50 gives 74.00 and 2 of 3
                        // gives 66.67. The null-forgiving access to now is reached only when shown
                        // is non-zero, which requires a current plan.
                        return new TraineeRow(t.Id, t.Department, t.Name,
                            t.SerialNumber, t.Track, t.Current,
                            t.Target, t.SupervisorId is { } s ? names.GetValueOrDefault(s) : null,
                            t.CoachId is { } c ? names.GetValueOrDefault(c) : null,
                            now is null ? null : $"v{now.VersionNumber}",
                            shown == 0 ? null : (decimal?)Math.Round(100m * now!.TotalAchieved() / shown, 2));
                    })
                    .OrderBy(r => r.Department).ThenBy(r => r.Trainee).ToList();
                // Columns bind to the record properties through nameof, so renaming a property of
                // TraineeRow keeps the binding in step. Department is not listed as a column
                // because it is the group key and prints as the group heading.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(TraineeRow.Trainee), "Trainee", 2.2f),
                    new ReportColumn(nameof(TraineeRow.EmployeeNo), "Employee", 0.9f),
                    new ReportColumn(nameof(TraineeRow.Track), "Track", 1f),
                    new ReportColumn(nameof(TraineeRow.CurrentPosition), "Current position", 2.2f),
                    new ReportColumn(nameof(TraineeRow.TargetPosition), "Target position", 2.2f),
                    new ReportColumn(nameof(TraineeRow.Supervisor), "Supervisor", 1.6f),
                    new ReportColumn(nameof(TraineeRow.Coach), "Coach", 1.5f),
                    new ReportColumn(nameof(TraineeRow.Plan), "Plan", 0.9f),
                    new ReportColumn(nameof(TraineeRow.Achieved), "Achieved", 0.8f, alignRight: true),
                }, rows, groupBy: nameof(TraineeRow.Department), landscape: true);
            }

            // Position reporting - assignments held under a current position.
            case DevelopmentReportKind.PositionReporting:
            {
                // Holders are read without the trainee scope, so every position shows its holder
                // whatever the user may see.
                var holders = await db.Trainees.AsNoTracking()
                    .Where(t => t.IsActive && t.CurrentPositionId != null)
                    .Select(t => new { t.CurrentPositionId, t.Employee!.Name })
                    .ToListAsync();
                // Only active positions are listed, and they too ignore the trainee scope and
                // department filter. A position with no division falls under "(no division)".
                // ReportsTo is composed in SQL as "PositionNo - Title", or left empty for a top
                // position.
                var rows = await db.Positions.AsNoTracking().Where(p => p.IsActive)
                    .Select(p => new
                    {
                        p.Id,
                        Division = p.Division == null ? "(no division)" : p.Division.Name,
                        p.PositionNo, p.Title,
                        Grade = p.JobGrade == null ? "" : p.JobGrade.Name,
                        Department = p.Department == null ? "" : p.Department.Name,
                        ReportsTo = p.ReportsTo == null ? ""
                            : p.ReportsTo.PositionNo + " - " + p.ReportsTo.Title,
                    })
                    .ToListAsync();
                // The holder is found by scanning the loaded holders for a matching current
                // position. If two active trainees hold the same position, only the first in list
                // order is shown. A position nobody holds gets a null holder.
                var grid = rows
                    .Select(p => new PositionRow(
                        p.Division, p.PositionNo, p.Title,
                        p.Grade, p.Department, p.ReportsTo,
                        holders.FirstOrDefault(h => h.CurrentPositionId == p.Id)?.Name))
                    .OrderBy(r => r.Division).ThenBy(r => r.PositionNo).ToList();
                // Rows are grouped by division and ordered within it by position number, following
                // the sort applied just above.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(PositionRow.PositionNo), "Position No", 1f),
                    new ReportColumn(nameof(PositionRow.Title), "Title", 2.4f),
                    new ReportColumn(nameof(PositionRow.Grade), "Grade", 0.8f),
                    new ReportColumn(nameof(PositionRow.Department), "Department", 1.6f),
                    new ReportColumn(nameof(PositionRow.ReportsTo), "Reports to", 2.4f),
                    new ReportColumn(nameof(PositionRow.Holder), "Held by (trainee)", 2f),
                }, grid, groupBy: nameof(PositionRow.Division), landscape: true);
            }

            // Plans awaiting approval - the HR-Officer team queue.
            case DevelopmentReportKind.PlansAwaitingApproval:
            {
                // Open plans are the active ones not yet Approved, restricted to the trainee scope
                // through the traineeIds subquery. Since is the date of the plan's most recent
                // approval step, found by a correlated subquery. It is null when no approval step
                // has been recorded.
                var rows = (await db.DevelopmentPlans.AsNoTracking()
                        .Where(p => p.IsActive && p.ApprovalStep != PlanApprovalStep.Approved
                                                && traineeIds.Contains(p.TraineeId))
                        .Select(p => new
                        {
                            p.SerialNumber, Trainee = p.Trainee!.Employee!.Name,
                            Department = p.Trainee.Employee!.Department == null
                                ? "(no department)" : p.Trainee.Employee.Department.Name,
                            p.PlanType, p.StartDate, p.ApprovalStep,
                            Since = db.PlanApprovals.Where(s => s.DevelopmentPlanId == p.Id)
                                .OrderByDescending(s => s.StepDate)
                                .Select(s => s.StepDate)
                                .FirstOrDefault(),
                        })
                        .ToListAsync())
                    .Select(p => new PendingRow(p.SerialNumber, p.Trainee,
                        p.Department, p.PlanType.ToString(),
                        $"{Day(p.StartDate)} (v{PlanLibrary.VersionNumber(p.PlanType)})",
                        p.ApprovalStep.ToString(), Day(p.Since),
                        p.Since is { } s ? (int?)(today.Date - s.Date).TotalDays : null))
                    .OrderBy(r => r.Department).ThenBy(r => r.Trainee).ToList();
                // Days counts whole calendar days from the latest step to today, with times
                // ignored. A step dated 1 Mar on a report run 10 Mar shows 9, and a plan with no
                // recorded step shows no day count.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(PendingRow.Plan), "Plan", 0.9f),
                    new ReportColumn(nameof(PendingRow.Trainee), "Trainee", 2.2f),
                    new ReportColumn(nameof(PendingRow.Type), "Type", 1.3f),
                    new ReportColumn(nameof(PendingRow.Start), "Start", 1f),
                    new ReportColumn(nameof(PendingRow.Step), "Step reached", 3f),
                    new ReportColumn(nameof(PendingRow.Since), "Since", 1f),
                    new ReportColumn(nameof(PendingRow.Days), "Days", 0.6f, alignRight: true),
                }, rows, groupBy: nameof(PendingRow.Department), landscape: true);
            }

            // Queue totals by step. Counts every step, zero included, so the sheet
            // always says where the queue is empty as well as where it builds.
            case DevelopmentReportKind.PlanApprovalSummary:
            {
                // The grouping and counting happen in SQL, over the same open-plan and
                // trainee-scope conditions as the approval queue, so the two reports agree on
                // which plans are open.
                var counts = await db.DevelopmentPlans.AsNoTracking()
                    .Where(p => p.IsActive && p.ApprovalStep != PlanApprovalStep.Approved
                                            && traineeIds.Contains(p.TraineeId))
                    .GroupBy(p => p.ApprovalStep)
                    .Select(g => new { g.Key, Count = g.Count() })
                    .ToListAsync();
                // The list starts with null so plans not yet submitted get their own "Not
                // submitted" row ahead of every enum step.
                var groups = new[] { (PlanApprovalStep?)null }
                    .Concat(Enum.GetValues<PlanApprovalStep>().Select(s => (PlanApprovalStep?)s));
                // Each label gets the sum of the matching counts, which is zero when no group
                // matched. Because Approved plans are excluded by the query, the Approved row, if
                // the enum lists it, always shows zero.
                var rows = groups
                    .Select(s => new CountRow(s?.ToString() ?? "Not submitted",
                        counts.Where(c => c.Key == s).Sum(c => c.Count)))
                    .ToList();
                // The totals note adds the per-step counts, so it equals the number of open plans
                // the query found.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(CountRow.Step), "Approval step", 4f),
                    new ReportColumn(nameof(CountRow.Plans), "Open plans", 1f, alignRight: true),
                }, rows, totalsNote: $"{rows.Sum(r => r.Plans)} open plan(s)");
            }

            // Progress reports - received, with the milestones they reported on.
            case DevelopmentReportKind.ProgressReports:
            {
                // Reports are taken by due date within the inclusive period, for trainees in the
                // shared scope. A report due at any time on the last day is included because of
                // the exclusive next-midnight bound.
                var rows = (await db.ProgressReports.AsNoTracking()
                        .Where(r => traineeIds.Contains(r.TraineeId)
                                    && r.DueDate >= from && r.DueDate < toEnd)
                        .Select(r => new
                        {
                            Department = r.Trainee!.Employee!.Department == null
                                ? "(no department)" : r.Trainee.Employee.Department.Name,
                            r.SerialNumber, Trainee = r.Trainee.Employee.Name,
                            Plan = r.DevelopmentPlan!.SerialNumber, r.ReportNo, r.DueDate,
                            r.ReceivedOn, r.CompletedOn, r.Rating, r.AchievedPercent, r.BeStage,
                        })
                        .ToListAsync())
                    .Select(r => new ProgressRow(r.Department, r.SerialNumber, r.Trainee,
                        r.Plan, r.ReportNo, Day(r.DueDate),
                        Day(r.ReceivedOn), Day(r.CompletedOn),
                        DevelopmentText.Short(r.Rating), r.AchievedPercent,
                        r.BeStage == BeStage.None ? "" : r.BeStage.ToString()))
                    .OrderBy(r => r.Department).ThenBy(r => r.Trainee).ThenBy(r => r.No)
                    .ToList();
                // The totals note counts ratings by the text DevelopmentText.Short produced for
                // each row. A rating whose short text is not one of the four strings tested here
                // is counted in the total but under none of the breakdowns.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(ProgressRow.Report), "Report", 0.9f),
                    new ReportColumn(nameof(ProgressRow.Trainee), "Trainee", 2.2f),
                    new ReportColumn(nameof(ProgressRow.Plan), "Plan", 0.8f),
                    new ReportColumn(nameof(ProgressRow.No), "No", 0.4f, alignRight: true),
                    new ReportColumn(nameof(ProgressRow.Due), "Due", 1f),
                    new ReportColumn(nameof(ProgressRow.Received), "Received", 1f),
                    new ReportColumn(nameof(ProgressRow.Completed), "Completed", 1f),
                    new ReportColumn(nameof(ProgressRow.Rating), "Rating", 0.6f),
                    new ReportColumn(nameof(ProgressRow.Achieved), "Achieved %", 0.8f,
                        alignRight: true, format: "{0:0.##}"),
                    new ReportColumn(nameof(ProgressRow.BeStage), "BE stage", 1f),
                }, rows, groupBy: nameof(ProgressRow.Department), landscape: true,
                   totalsNote: $"{rows.Count} report(s): {rows.Count(r => r.Rating == "AE")} AE, "
                               + $"{rows.Count(r => r.Rating == "ME")} ME, "
                               + $"{rows.Count(r => r.Rating == "BE")} BE, "
                               + $"{rows.Count(r => r.Rating == "")} not rated");
            }

            // The reminding queue.
            case DevelopmentReportKind.OutstandingProgressReports:
            {
                // The look-ahead is the number of days from today to the period end; an end before
                // today makes it negative.
                var reminders = await ProgressReminders.LoadAsync(db, visible, today,
                    (int)(to - today).TotalDays, dept);
                // A report with no supervisor is grouped under "(no supervisor)". Days overdue is
                // the negated days-left value, floored at zero: DaysLeft of -3 shows 3, and
                // DaysLeft of 5 shows 0. Within each supervisor the most overdue reports come
                // first.
                var rows = reminders
                    .Select(r => new OutstandingRow(
                        string.IsNullOrEmpty(r.Supervisor) ? "(no supervisor)" : r.Supervisor,
                        r.Serial, r.Trainee, r.ReportNo, Day(r.DueDate),
                        Day(r.SentOn), Day(r.ReceivedOn),
                        Math.Max(0, -r.DaysLeft)))
                    .OrderBy(r => r.Supervisor).ThenByDescending(r => r.DaysOverdue).ToList();
                // This sheet is grouped by supervisor and keeps the default page orientation,
                // unlike most of the other listings.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(OutstandingRow.Report), "Report", 0.9f),
                    new ReportColumn(nameof(OutstandingRow.Trainee), "Trainee", 2.4f),
                    new ReportColumn(nameof(OutstandingRow.No), "No", 0.4f, alignRight: true),
                    new ReportColumn(nameof(OutstandingRow.Due), "Due", 1f),
                    new ReportColumn(nameof(OutstandingRow.Sent), "Sent", 1f),
                    new ReportColumn(nameof(OutstandingRow.Received), "Received", 1f),
                    new ReportColumn(nameof(OutstandingRow.DaysOverdue), "Days overdue", 0.9f,
                        alignRight: true),
                }, rows, groupBy: nameof(OutstandingRow.Supervisor));
            }

            // Progress by trainee - one row of totals per trainee.
            case DevelopmentReportKind.ProgressByTrainee:
            {
                // All progress reports of the scoped trainees are read regardless of the period,
                // so the counts per trainee are lifetime totals and not limited to the from and to
                // dates.
                var reports = await db.ProgressReports.AsNoTracking()
                    .Where(r => traineeIds.Contains(r.TraineeId))
                    .Select(r => new { r.TraineeId, r.Rating, r.ReceivedOn, r.Id })
                    .ToListAsync();
                // Active plans with their milestones are loaded for the same scope, because
                // PlanLibrary picks the current plan and TotalAchieved sums it in memory.
                var plans = await db.DevelopmentPlans.AsNoTracking().Include(p => p.Milestones)
                    .Where(p => p.IsActive && traineeIds.Contains(p.TraineeId)).ToListAsync();
                // Only active trainees get a row; a trainee with no reports still appears with
                // zero counts.
                var rows = (await trainees.Where(t => t.IsActive)
                        .Select(t => new
                        {
                            t.Id, t.Employee!.Name,
                            Department = t.Employee.Department == null
                                ? "(no department)" : t.Employee.Department.Name,
                        })
                        .ToListAsync())
                    .Select(t =>
                    {
                        // Reports are matched to each trainee by scanning the full loaded list, so
                        // the work grows with trainees times reports.
                        var mine = reports.Where(r => r.TraineeId == t.Id).ToList();
                        // The current plan is chosen the same way as in the
                        // trainees-on-development sheet, so the two sheets show the same achieved
                        // percentage for a trainee.
                        var now = PlanLibrary.Current(plans.Where(p => p.TraineeId == t.Id).ToList());
                        // As in the earlier case, zero here covers both a missing plan and a
                        // zero-point plan and keeps the achieved column empty.
                        var shown = now?.MaxPoints ?? 0;
                        // Latest rating is from the report with the latest received date, with the
                        // id breaking ties between reports received on the same day.
                        var last = mine.OrderBy(r => r.ReceivedOn).ThenBy(r => r.Id).LastOrDefault();
                        // Rating counts compare the enum values directly, while the latest rating
                        // is passed through DevelopmentText.Short. A trainee with no reports has a
                        // null last report, and Short receives null.
                        return new SummaryRow(t.Department,
                            t.Name,
                            mine.Count, mine.Count(r => r.Rating == Rating.AE),
                            mine.Count(r => r.Rating == Rating.ME),
                            mine.Count(r => r.Rating == Rating.BE),
                            shown == 0 ? null : (decimal?)Math.Round(100m * now!.TotalAchieved() / shown, 2),
                            DevelopmentText.Short(last?.Rating));
                    })
                    .OrderBy(r => r.Department).ThenBy(r => r.Trainee).ToList();
                // Department is the group key, so trainees are listed alphabetically under each
                // department heading.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(SummaryRow.Trainee), "Trainee", 2.6f),
                    new ReportColumn(nameof(SummaryRow.Reports), "Reports", 0.8f, alignRight: true),
                    new ReportColumn(nameof(SummaryRow.AE), "AE", 0.5f, alignRight: true),
                    new ReportColumn(nameof(SummaryRow.ME), "ME", 0.5f, alignRight: true),
                    new ReportColumn(nameof(SummaryRow.BE), "BE", 0.5f, alignRight: true),
                    new ReportColumn(nameof(SummaryRow.Achieved), "Plan achieved", 1f,
                        alignRight: true),
                    new ReportColumn(nameof(SummaryRow.LastRating), "Latest", 0.7f),
                }, rows, groupBy: nameof(SummaryRow.Department));
            }

            // Review meetings - the coach's record of the session.
            case DevelopmentReportKind.ReviewMeetings:
            {
                // Meetings are taken by meeting date within the period, for trainees in the shared
                // scope. They are sorted by date after loading, and missing agenda or assessment
                // text becomes an empty string.
                var rows = (await db.ReviewMeetings.AsNoTracking()
                        .Where(m => traineeIds.Contains(m.TraineeId)
                                    && m.MeetingDate >= from && m.MeetingDate < toEnd)
                        .Select(m => new
                        {
                            m.SerialNumber, Trainee = m.Trainee!.Employee!.Name,
                            Category = m.Category == null ? "" : m.Category.Name,
                            m.MeetingDate, m.Held, m.Agenda, m.CoachAssessment,
                        })
                        .ToListAsync())
                    .OrderBy(m => m.MeetingDate)
                    .Select(m => new MeetingRow(m.SerialNumber, m.Trainee, m.Category,
                        Day(m.MeetingDate), m.Held ? "Yes" : "No",
                        m.Agenda ?? "", m.CoachAssessment ?? ""))
                    .ToList();
                // No group key is passed, so the meetings form one flat list in date order.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(MeetingRow.Meeting), "Meeting", 0.9f),
                    new ReportColumn(nameof(MeetingRow.Date), "Date", 1f),
                    new ReportColumn(nameof(MeetingRow.Trainee), "Trainee", 1.8f),
                    new ReportColumn(nameof(MeetingRow.Category), "Category", 1.2f),
                    new ReportColumn(nameof(MeetingRow.Held), "Held", 0.5f),
                    new ReportColumn(nameof(MeetingRow.Agenda), "Agenda", 3f),
                    new ReportColumn(nameof(MeetingRow.Assessment), "Assessment", 3f),
                }, rows, landscape: true);
            }

            // Committee items and whether each is closed.
            case DevelopmentReportKind.CommitteeActionStatus:
            {
                // This filter applies the visible set through ids directly instead of the shared
                // trainee query, so the department filter does not narrow committee items. The
                // period is judged by the date of the committee meeting the item belongs to, not
                // by the item's own due date.
                var rows = (await db.CommitteeActions.AsNoTracking()
                        .Where(a => (ids == null || ids.Contains(a.TraineeId))
                                    && a.CommitteeMeeting!.MeetingDate >= from
                                    && a.CommitteeMeeting.MeetingDate < toEnd)
                        .Select(a => new
                        {
                            Meeting = a.CommitteeMeeting!.SerialNumber,
                            MeetingDate = a.CommitteeMeeting.MeetingDate, a.SerialNumber,
                            Trainee = a.Trainee!.Employee!.Name,
                            Kind = a.Kind, a.Description,
                            AssignedTo = a.AssignedTo == null ? "" : a.AssignedTo.Name,
                            a.DueDate,
                            Status = a.Status == null ? "" : a.Status.Name, a.IsClosed,
                        })
                        .ToListAsync())
                    .OrderBy(a => a.MeetingDate).ThenBy(a => a.SerialNumber)
                    .Select(a => new ActionRow($"{a.Meeting} - {Day(a.MeetingDate)}",
                        a.SerialNumber, a.Trainee, a.Kind.ToString(), a.Description,
                        a.AssignedTo, Day(a.DueDate), a.Status, a.IsClosed ? "Yes" : "No"))
                    .ToList();
                // The open-actions count in the note checks the Type text, which is the item
                // kind's ToString. It counts only items of kind Action that are not closed, while
                // other kinds are counted in the item total alone.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(ActionRow.No), "No", 0.8f),
                    new ReportColumn(nameof(ActionRow.Trainee), "Trainee", 1.8f),
                    new ReportColumn(nameof(ActionRow.Type), "Type", 0.8f),
                    new ReportColumn(nameof(ActionRow.Description), "Description", 4f),
                    new ReportColumn(nameof(ActionRow.AssignedTo), "Assigned to", 1.5f),
                    new ReportColumn(nameof(ActionRow.Due), "Due", 1f),
                    new ReportColumn(nameof(ActionRow.Status), "Status", 1f),
                    new ReportColumn(nameof(ActionRow.Closed), "Closed", 0.6f),
                }, rows, groupBy: nameof(ActionRow.Meeting), landscape: true,
                   totalsNote: $"{rows.Count} item(s), {rows.Count(r => r.Closed == "No" && r.Type == "Action")} action(s) still open");
            }

            // BE-case KPIs per meeting.
            case DevelopmentReportKind.BeCaseKpis:
            {
                // KPI meetings are filtered by date only; neither the visible set nor the
                // department narrows them.
                var meetings = await db.CommitteeMeetings.AsNoTracking()
                    .Include(m => m.Cases)
                    .Where(m => m.MeetingDate >= from && m.MeetingDate < toEnd)
                    .OrderBy(m => m.MeetingDate)
                    .ToListAsync();
                // The ids are materialised into a list so the following query can test them with
                // Contains, translated to an SQL IN list.
                var meetingIds = meetings.Select(m => m.Id).ToList();
                // Only the meeting id, kind and closed flag are loaded, which is all the three
                // counted columns below need.
                var actions = await db.CommitteeActions.AsNoTracking()
                    .Where(a => meetingIds.Contains(a.CommitteeMeetingId))
                    .Select(a => new { a.CommitteeMeetingId, a.Kind, a.IsClosed })
                    .ToListAsync();

                // Information, action and surveillance numbers are the meeting's stored counts,
                // while the Actions, Decisions and Still open columns are counted from the
                // committee items loaded above.
                var rows = meetings.Select(m => new KpiRow(m.SerialNumber,
                        Day(m.MeetingDate), m.InformationCount, m.ActionCount,
                        m.SurveillanceCount,
                        actions.Count(a => a.CommitteeMeetingId == m.Id
                                           && a.Kind == CommitteeItemKind.Action),
                        actions.Count(a => a.CommitteeMeetingId == m.Id
                                           && a.Kind == CommitteeItemKind.Decision),
                        actions.Count(a => a.CommitteeMeetingId == m.Id && !a.IsClosed)))
                    .ToList();
                // The note sums the stored case counts across meetings and adds the items still
                // open. That open figure counts every unclosed item, not only those of kind
                // Action.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(KpiRow.Meeting), "Meeting", 1f),
                    new ReportColumn(nameof(KpiRow.Date), "Date", 1f),
                    new ReportColumn(nameof(KpiRow.Information), "Information", 0.9f,
                        alignRight: true),
                    new ReportColumn(nameof(KpiRow.Action), "Action", 0.9f, alignRight: true),
                    new ReportColumn(nameof(KpiRow.Surveillance), "Surveillance", 0.9f,
                        alignRight: true),
                    new ReportColumn(nameof(KpiRow.Actions), "Actions", 0.9f, alignRight: true),
                    new ReportColumn(nameof(KpiRow.Decisions), "Decisions", 0.9f,
                        alignRight: true),
                    new ReportColumn(nameof(KpiRow.Open), "Still open", 0.9f, alignRight: true),
                }, rows, totalsNote: $"{rows.Count} meeting(s): "
                    + $"{rows.Sum(r => r.Information)} information, "
                    + $"{rows.Sum(r => r.Action)} action and {rows.Sum(r => r.Surveillance)} "
                    + $"surveillance cases; {rows.Sum(r => r.Open)} action(s) open");
            }

            // Promotions & confirmation and the confirmed-in-period report - the same rows,
            // the confirmed list filtered to signed-off confirmations.
            case DevelopmentReportKind.Promotions:
            // Both kinds share one query; the confirmed kind adds the confirmation-and-confirmed
            // condition and drops the status grouping, since every row would have the same status.
            case DevelopmentReportKind.ConfirmedInPeriod:
            {
                // The two kinds differ in just this flag, which adds a query condition and
                // switches off the status grouping.
                var confirmedOnly = kind == DevelopmentReportKind.ConfirmedInPeriod;
                // Promotions are taken by status date within the period, for trainees in the
                // shared scope. They are ordered by the status value and then by date, so groups
                // appear in the enum's order and not in the order of their labels.
                var rows = (await db.Promotions.AsNoTracking()
                        .Where(p => traineeIds.Contains(p.TraineeId)
                                    && p.StatusDate >= from && p.StatusDate < toEnd
                                    && (!confirmedOnly
                                        || (p.Kind == PromotionKind.Confirmation
                                            && p.Status == PromotionStatus.Confirmed)))
                        .Select(p => new
                        {
                            p.Status, p.SerialNumber, Trainee = p.Trainee!.Employee!.Name, p.Kind,
                            Proposed = p.ProposedPosition == null ? ""
                                : p.ProposedPosition.PositionNo + " - " + p.ProposedPosition.Title,
                            Grade = p.ProposedGrade == null ? "" : p.ProposedGrade.Name,
                            p.StatusDate,
                            Plan = p.DevelopmentPlan == null ? "" : p.DevelopmentPlan.SerialNumber,
                        })
                        .ToListAsync())
                    .OrderBy(p => p.Status).ThenBy(p => p.StatusDate)
                    .Select(p => new PromotionRow(Label(p.Status), p.SerialNumber, p.Trainee,
                        p.Kind.ToString(), p.Proposed, p.Grade, Day(p.StatusDate),
                        p.Plan))
                    .ToList();
                // The status group key is used only for the full promotions list. The confirmed
                // list prints flat, ordered by status date.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(PromotionRow.No), "No", 0.9f),
                    new ReportColumn(nameof(PromotionRow.Trainee), "Trainee", 2f),
                    new ReportColumn(nameof(PromotionRow.Type), "Type", 1f),
                    new ReportColumn(nameof(PromotionRow.Proposed), "Proposed position", 2.6f),
                    new ReportColumn(nameof(PromotionRow.Grade), "Grade", 0.8f),
                    new ReportColumn(nameof(PromotionRow.Date), "Status date", 1f),
                    new ReportColumn(nameof(PromotionRow.Plan), "Plan", 0.8f),
                }, rows, groupBy: confirmedOnly ? null : nameof(PromotionRow.Status), landscape: true);
            }

            // Lateral redesignations.
            case DevelopmentReportKind.Redesignations:
            {
                // Redesignations are taken by effective date within the period, for trainees in
                // the shared scope. They are sorted by that date in memory, and missing previous
                // values or memo text become empty strings.
                var rows = (await db.Redesignations.AsNoTracking()
                        .Where(r => traineeIds.Contains(r.TraineeId)
                                    && r.EffectiveDate >= from && r.EffectiveDate < toEnd)
                        .Select(r => new
                        {
                            r.SerialNumber, Trainee = r.Trainee!.Employee!.Name, r.EffectiveDate, r.Status,
                            NewPosition = r.NewCurrentPosition == null ? ""
                                : r.NewCurrentPosition.PositionNo + " - " + r.NewCurrentPosition.Title,
                            r.PreviousValues, r.MemoRef,
                        })
                        .ToListAsync())
                    .OrderBy(r => r.EffectiveDate)
                    .Select(r => new RedesignationRow(r.SerialNumber, r.Trainee,
                        Day(r.EffectiveDate), Label(r.Status), r.NewPosition,
                        r.PreviousValues ?? "", r.MemoRef ?? ""))
                    .ToList();
                // No group key is passed, so all redesignations in the period form one list
                // ordered by effective date.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(RedesignationRow.No), "No", 0.9f),
                    new ReportColumn(nameof(RedesignationRow.Trainee), "Trainee", 1.8f),
                    new ReportColumn(nameof(RedesignationRow.Effective), "W.e.f.", 0.9f),
                    new ReportColumn(nameof(RedesignationRow.Status), "Status", 1.1f),
                    new ReportColumn(nameof(RedesignationRow.NewPosition), "New position", 2.2f),
                    new ReportColumn(nameof(RedesignationRow.Before), "Before", 3f),
                    new ReportColumn(nameof(RedesignationRow.Memo), "Memo", 0.9f),
                }, rows, landscape: true);
            }

            // Delegations.
            case DevelopmentReportKind.Delegations:
            {
                // A delegation is taken when its span overlaps the period at all: it starts before
                // the day after the end and ends on or after the start.
                var delegations = await db.Delegations.AsNoTracking()
                    .Include(d => d.FromEmployee).Include(d => d.ToEmployee)
                    .Include(d => d.Lines!).ThenInclude(l => l.Trainee)
                    .ThenInclude(t => t!.Employee)
                    .Where(d => d.DateFrom < toEnd && d.DateTo >= from)
                    .OrderBy(d => d.DateFrom)
                    .ToListAsync();
                // Each delegation line becomes its own row; delegations have no trainee or
                // department filter, so every line is listed.
                var rows = delegations.SelectMany(d => d.Lines!.Select(l => new DelegationRow(
                    l.Trainee!.Employee!.Name,
                    $"{Day(d.DateFrom)} - {Day(d.DateTo)}",
                    d.ToEmployee!.Name)))
                    .ToList();
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(DelegationRow.Trainee), "Trainee", 3f),
                    new ReportColumn(nameof(DelegationRow.Dates), "Dates", 2f),
                    new ReportColumn(nameof(DelegationRow.To), "Delegated to", 2f),
                }, rows, groupBy: "Delegation");
            }

            // Qualifications held by each trainee.
            case DevelopmentReportKind.Qualifications:
            {
                // Qualifications are read for the scoped trainees without any date filter, so
                // every qualification on record is listed. They are ordered by trainee name and
                // then by end date.
                var rows = (await db.Qualifications.AsNoTracking()
                        .Where(q => traineeIds.Contains(q.TraineeId))
                        .Select(q => new
                        {
                            Trainee = q.Trainee!.Employee!.Name, q.Title,
                            Type = q.QualificationType == null ? "" : q.QualificationType.Name,
                            q.Institute, q.Status, q.EndDate,
                        })
                        .ToListAsync())
                    .OrderBy(q => q.Trainee).ThenBy(q => q.EndDate)
                    .Select(q => new QualificationRow(q.Trainee, q.Title, q.Type,
                        q.Institute ?? "", Label(q.Status), Day(q.EndDate)))
                    .ToList();
                // Trainee is the group key, so each trainee's name heads their qualifications and
                // is not repeated as a column.
                return Sheet(Title(kind), new[]
                {
                    new ReportColumn(nameof(QualificationRow.Title), "Qualification", 3f),
                    new ReportColumn(nameof(QualificationRow.Type), "Type", 1.2f),
                    new ReportColumn(nameof(QualificationRow.Institute), "Institute", 2.2f),
                    new ReportColumn(nameof(QualificationRow.Status), "Status", 1f),
                    new ReportColumn(nameof(QualificationRow.To), "To", 1f),
                }, rows, groupBy: nameof(QualificationRow.Trainee));
            }

            // Any kind without a case here fails loudly rather than returning an empty sheet.
            default:
                // Reached only for a kind with no case above, so adding a new kind to
                // DevelopmentReportKind without a case here makes the build fail at run time.
                throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // Local helper so every case passes the same subtitle and brand; only the title, columns,
        // rows and layout vary.
        XtraReport Sheet(string title, IReadOnlyList<ReportColumn> columns, IList rows,
            string? groupBy = null, bool landscape = false, string? totalsNote = null) =>
            Reports.Sheet(title, subtitle, brand, columns, rows, groupBy, landscape, totalsNote);
    }
}
