/*
 * Builds the development reports from the DataContext. Each public method takes a ReportRequest
 * with page, pageSize and a cancellation token, and returns a CountedRowsResult: the rows, a count
 * and a footer or message text. TraineesOf and ReportsIn build shared no-tracking queries with
 * their includes, and several reports narrow those queries further. Some reports order a server
 * query and hand it to PageOfAsync with page and pageSize. Others load their rows, then filter,
 * sort and format them in memory and return every row. A few return only a count or a sentence,
 * with no rows.
 */
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development.Committee;
using HumanResource.Services.Development.ProgressReminders;
using HumanResource.Services.Workforce;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

public static partial class DevelopmentReportCatalog
{
    /// <summary>
    /// Row of the outside activities report. Type joins the activity type with its locality or
    /// level, Status holds the Label text and To holds the end date as formatted by Day.
    /// </summary>
    public sealed record QualificationRow(string Trainee, string Title, string Type,
        string Institute, string Status, string To);

    /// <summary>
    /// Generic six-column text row. In the access report the columns hold the document title,
    /// version label, user name, time, IP and user agent, in that order. The other policy methods
    /// return an empty list of it and carry their result in the text.
    /// </summary>
    public sealed record LineRow(string A, string B, string C, string D, string E, string F);

    // ---------------------------------------------------------------- Filters

    // The trainees of one supervisor, for the supervisor report: all, their current
    // trainees, or their completed ones. No supervisor means the report asks for one.
    private static IQueryable<TraineePosting> TraineesOf(DataContext db,
        string? supervisorNo, string? traineeState)
    {
        // The includes load the employee's department and the training with each posting. Each
        // caller in this file checks supervisorNo for null before calling. The supervisor is
        // matched on the exact employee number.
        var q = db.TraineePostings.AsNoTracking()
            .Include(t => t.Employee).ThenInclude(e => e!.Department)
            .Include(t => t.Training)
            .Where(t => t.SupervisorEmployee!.EmployeeNo == supervisorNo);

        // Matching is on the exact string, so only "Current" and "Completed" narrow the query.
        // "All", null (which buildSummary passes) or any other value, such as "current" in lower
        // case, keeps all of the supervisor's trainees.
        return traineeState switch
        {
            "Current" => q.Where(t => t.IsCurrent),
            "Completed" => q.Where(t => t.Status == TraineeStatus.Completed),
            _ => q,
        };
    }

    // A progress report in a date range. Dates are inclusive.
    private static IQueryable<ProgressReport> ReportsIn(DataContext db, DateTime? from,
        DateTime? to)
    {
        // The includes load each report's trainee with employee, department, position, training,
        // plan milestones and BeCases. Reports whose trainee has no serial number are left out of
        // every report that starts from this query.
        var q = db.ProgressReports.AsNoTracking()
            .Include(r => r.Trainee!.Employee).ThenInclude(e => e!.Department)
            .Include(r => r.Trainee!.Employee).ThenInclude(e => e!.Position)
            .Include(r => r.Trainee!.Training)
            .Include(r => r.Trainee!.PlanMilestones)
            .Include(r => r.BeCases)
            .Where(r => r.Trainee!.SerialNumber != null);

        // Each bound is compared with ReceivedOn as a full DateTime, time of day included. A From
        // of 5 March 14:00 therefore leaves out a report received at 09:00 that day.
        if (from is { } f) q = q.Where(r => r.ReceivedOn >= f);
        if (to is { } t) q = q.Where(r => r.ReceivedOn <= t);

        // The query is returned unordered, and each caller sets its own order.
        return q;
    }

    // ------------------------------------------------------ Trainees of a supervisor

    /// <summary>
    /// Parameter: the supervisor's employee number. No supervisor shows no rows and
    /// asks for one. Criteria: which trainees: all, or only the current, or only the
    /// completed ones.
    /// Every trainee also appears on the supervisors report and the progress report;
    /// this version lets the supervisor be chosen and keeps current and completed
    /// separate.
    /// </summary>
    public static Task<CountedRowsResult<TraineeRow>> TraineesOfSupervisorAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Parameter1 is the supervisor number. Criteria1 picks the trainee state and falls back to
        // "All" when NonEmpty gives null.
        var supervisorNo = NonEmpty(req.Parameter1);
        var traineeState = NonEmpty(req.Criteria1) ?? "All";
        // Without a supervisor the method returns at once with no rows, a count of 0 and the
        // message, and does not query the database. Task.FromResult is used because the method is
        // not async.
        if (supervisorNo is null)
            return Task.FromResult(new CountedRowsResult<TraineeRow>(
                [], 0, "This report needs a supervisor. Prepare it from a report that carries one."));

        // The projection reads the posting's own Department and the employee name, training name,
        // duration, extension date and status name. It stays a query, so the mapping is translated
        // into the SQL select.
        var q = TraineesOf(db, supervisorNo, traineeState)
            .Select(p => new TraineeRow(
                p.Department!.Name,
                p.SerialNumber,
                p.Employee!.Name,
                p.Training!.Name,
                p.Duration,
                p.ExtensionDate,
                p.Status.ToString()));

        // Ordering by department and then trainee gives PageOfAsync a fixed sequence to cut page
        // and pageSize from.
        return CountedRowsResult<TraineeRow>.PageOfAsync(
            q.OrderBy(r => r.Department).ThenBy(r => r.Trainee),
            page, pageSize, ct);
    }

    // -------------------------------------------------- Positions and appointments

    /// <summary>
    /// Parameters: the position status and the division, both prefilled. Needs no
    /// date and no supervisor.
    /// Criteria: which positions: all, only the vacant, or only the filled ones.
    /// This is the department-development position report: the positions and the
    /// trainees currently in them. The older progress report covers the plan and
    /// its milestones instead.
    /// </summary>
    public static Task<CountedRowsResult<PositionRow>> PositionsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Parameter1 is matched against the status name and Parameter2 against the department
        // name. Criteria1 chooses filled, vacant or all positions, and defaults to "All".
        var status = NonEmpty(req.Parameter1);
        var division = NonEmpty(req.Parameter2);
        var area = NonEmpty(req.Criteria1) ?? "All";

        // Only positions whose TrainingStatus is Required are ever listed. The filters below can
        // only narrow that set.
        var q = db.Positions.AsNoTracking()
            .Include(p => p.Department)
            .Include(p => p.Trainings)
            .Where(p => p.TrainingStatus == PositionTrainingStatus.Required);

        // Both filters use exact equality, and a null parameter skips its filter.
        if (status is not null) q = q.Where(p => p.Status.Name == status);
        if (division is not null) q = q.Where(p => p.Department!.Name == division);

        // "Filled" keeps positions with IsFilled and "Vacant" keeps those without it. Any other
        // value keeps both, so "All" and unknown criteria behave the same.
        q = area == "Filled" ? q.Where(p => p.IsFilled)
            : area == "Vacant" ? q.Where(p => !p.IsFilled)
            : q;

        // The last column counts the position's trainings that are both current and a special
        // case, and it is computed in the same query. A null status name becomes an empty string.
        var proj = q.Select(p => new PositionRow(
            p.Department!.Name,
            p.PositionNo,
            p.Title,
            p.Status.Name ?? "",
            p.PlannedPostingDate,
            p.PlannedEndDate,
            p.Trainings.Count(t => t.IsCurrent && t.IsSpecialCase)));

        // Rows are ordered by division and then position number before paging.
        return CountedRowsResult<PositionRow>.PageOfAsync(
            proj.OrderBy(r => r.Division).ThenBy(r => r.PositionNo), page, pageSize, ct);
    }

    /// <summary>
    /// Parameter: the status. Needs no date and no supervisor.
    /// </summary>
    public static Task<CountedRowsResult<PositionRow>> VacantPositionsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // This writes "Vacant" into the caller's own request object, so any criteria the caller
        // sent is replaced. The change stays on the request after the call returns.
        req.Criteria1 = "Vacant";
        return PositionsAsync(db, req, page, pageSize, ct);
    }

    /// <summary>
    /// Parameter: the status. Needs no date and no supervisor.
    /// </summary>
    public static Task<CountedRowsResult<PositionRow>> FilledPositionsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Same as the vacant report, but it writes "Filled" into the caller's request before
        // delegating.
        req.Criteria1 = "Filled";
        return PositionsAsync(db, req, page, pageSize, ct);
    }

    // -------------------------------------------- The trainees awaiting a supervisor

    /// <summary>
    /// Parameters: the supervisor's employee number; the opening and ending dates of
    /// the plan submission, both prefilled with the supervisor' period end.
    /// Criteria: none.
    /// A plan awaits until it is approved, so a saved plan with its approval date empty
    /// is listed too, beside plans still awaiting a supervisor.
    /// </summary>
    public static Task<CountedRowsResult<PendingRow>> PendingDevelopmentPlansAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // A supervisor is required. Without one the method returns an empty result with its
        // message and does not query.
        var supervisorNo = NonEmpty(req.Parameter1);
        if (supervisorNo is null)
            return Task.FromResult(new CountedRowsResult<PendingRow>(
                [], 0, "This report needs the supervisor."));

        // A plan counts as pending when it exists, has no approval date and its step is neither
        // Approved nor Rejected. A plan with no ApprovedOn whose step is already Approved is
        // therefore not listed.
        var q = db.TraineePostings.AsNoTracking()
            .Include(t => t.Employee).ThenInclude(e => e!.Department)
            .Include(t => t.DevelopmentPlan)
            .Where(t => t.SupervisorEmployee!.EmployeeNo == supervisorNo
                        && t.DevelopmentPlan != null
                        && t.DevelopmentPlan.ApprovedOn == null
                        && t.DevelopmentPlan.ApprovalStep != PlanApprovalStep.Approved
                        && t.DevelopmentPlan.ApprovalStep != PlanApprovalStep.Rejected);

        // Both bounds drop their time of day before they are compared with the plan's ReceivedOn.
        // A From of 5 March 14:00 becomes 5 March 00:00.
        if (req.From is { } f) { var dt = f.Date; q = q.Where(t => t.DevelopmentPlan!.ReceivedOn >= dt); }
        if (req.To is { } to) { var dt = to.Date; q = q.Where(t => t.DevelopmentPlan!.ReceivedOn <= dt); }

        // The query returns raw dates and the approval step. Formatting with Day and
        // PlanApprovalText.Stage is left to the mapping delegate passed to PageOfAsync.
        var proj = q.Select(t => new
        {
            t.Department!.Name,
            t.SerialNumber,
            Trainee = t.Employee!.Name,
            t.DevelopmentPlan!.SentOn,
            t.DevelopmentPlan.ReceivedOn,
            t.DevelopmentPlan.ApprovalStep,
        });

        // Rows are ordered by department name and then trainee name, and each paged row is mapped
        // into a PendingRow.
        return CountedRowsResult<PendingRow>.PageOfAsync(
            proj.OrderBy(r => r.Name).ThenBy(r => r.Trainee),
            page, pageSize, row => new PendingRow(
                row.Name,
                row.SerialNumber,
                row.Trainee,
                Day(row.SentOn),
                Day(row.ReceivedOn),
                PlanApprovalText.Stage(row.ApprovalStep)),
            ct);
    }

    // ------------------------------------------------------------- Plans received

    /// <summary>
    /// Parameters: the supervisor; the received-on dates, prefilled with the
    /// supervisor' period. Criteria: none.
    /// A plan received is counted as received: the optional sent-on date records
    /// when the plan left, leaving the received-on date the receipt the period
    /// is judged by.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.CountRow>> RecievedDevelopmentPlansAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Without a supervisor the method returns an empty result with its message before any
        // query runs.
        var supervisorNo = NonEmpty(req.Parameter1);
        if (supervisorNo is null)
            return new CountedRowsResult<CountRow>(
                [], 0, "This report needs the supervisor.");

        // One row per department over its trainees' plans received in the window.
        // Received counts trainees whose plan was received in the window, whether
        // or not it is approved yet; Approved counts those whose approval date is.
        var q = db.TraineePostings.AsNoTracking()
            .Include(t => t.Department)
            .Include(t => t.DevelopmentPlan)
            .Where(t => t.SupervisorEmployee!.EmployeeNo == supervisorNo);

        // The date window only tests postings that have a plan. A posting without a plan passes
        // both bounds, so it is still counted under No plan and its department still gets a row.
        if (req.From is { } f) { var d = f.Date; q = q.Where(t => t.DevelopmentPlan == null || t.DevelopmentPlan.ReceivedOn >= d); }
        if (req.To is { } to) { var d = to.Date; q = q.Where(t => t.DevelopmentPlan == null || t.DevelopmentPlan.ReceivedOn <= d); }

        // One row per department to page by, then the trainees' plans by count.
        var depts = await q.Select(t => t.Department!)
            .Distinct()
            .OrderBy(d => d.Name)
            .ToListAsync(ct);

        // Each department then runs four COUNT queries of its own. A supervisor with postings in 5
        // departments costs 1 + 20 database round trips.
        var rows = new List<CountRow>(depts.Count);
        foreach (var dept in depts)
        {
            var inDept = q.Where(t => t.Department!.Id == dept.Id);
            // Plans and noPlan split the department's postings, and approvedOnTime and pending
            // split plans. A department with 6 postings, 4 plans and 1 approval gives Received 4,
            // Approved 1, No plan 2 and Pending 3.
            var plans = await inDept.Where(t => t.DevelopmentPlan != null).CountAsync(ct);
            var noPlan = await inDept.Where(t => t.DevelopmentPlan == null).CountAsync(ct);
            var approvedOnTime = await inDept.Where(t =>
                t.DevelopmentPlan != null && t.DevelopmentPlan.ApprovedOn != null)
                .CountAsync(ct);
            var pending = await inDept.Where(t =>
                t.DevelopmentPlan != null && t.DevelopmentPlan.ApprovedOn == null)
                .CountAsync(ct);

            // The values are positional, in the order name, received, approved, no plan, pending,
            // and received minus approved. Since approved plus pending equals received, the last
            // value always equals pending; in the example it is 3.
            rows.Add(new CountRow(
                dept.Name,
                plans,      //Received
                approvedOnTime,      //Approved
                noPlan,      //No plan
                pending,      //Pending
                plans - approvedOnTime)); // Not Approved
        }

        // Every department row is returned whatever page and pageSize are. The footer total sums
        // the Plans value of all rows.
        return new CountedRowsResult<CountRow>(
            [.. rows], rows.Count, ReportText.Total(rows.Sum(r => r.Plans), "options"));
    }

    // ----------------------------------------------------- Progress of development

    /// <summary>
    /// Parameters: the department; the received-on dates. Criteria: the supervisor.
    /// Exactly the prepared report: every trainee's plan with its due date,
    /// the date received, the date of completion, the rating and the BE percentage.
    /// </summary>
    public static Task<CountedRowsResult<ProgressRow>> ProgressReportAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The department from Parameter1 is required. The supervisor from Criteria1 is optional
        // and only narrows the rows when given.
        var department = NonEmpty(req.Parameter1);
        var supervisorNo = NonEmpty(req.Criteria1);

        if (department is null)
            return Task.FromResult(new CountedRowsResult<ProgressRow>(
                [], 0, "This report needs the department."));

        // The received-on window comes from ReportsIn, and the department is matched by its exact
        // name.
        var q = ReportsIn(db, req.From, req.To)
            .Where(r => r.Trainee!.Employee!.Department!.Name == department);

        if (supervisorNo is not null)
            q = q.Where(r => r.Trainee!.SupervisorEmployee!.EmployeeNo == supervisorNo);

        // AchievedPercent is the trainee's total, not a value of the report, so every report of
        // the same trainee shows the same percentage.
        var proj = q.Select(r => new
        {
            Department = r.Trainee!.Employee!.Department!.Name,
            r.Trainee.SerialNumber,
            Trainee = r.Trainee.Employee!.Name,
            Plan = r.Trainee.Training!.Name,
            ReportNo = r.No,
            r.DueDate,
            r.ReceivedOn,
            r.CompletedOn,
            r.Rating,
            AchievedPercent = r.Trainee.TotalAchievedPercent,
            BeStage = r.BeOutcome
        });

        // Ordering by department, trainee and report number lists each trainee's reports in
        // sequence. A BeStage of None is shown as an empty cell.
        return CountedRowsResult<ProgressRow>.PageOfAsync(
            proj.OrderBy(r => r.Department).ThenBy(r => r.Trainee).ThenBy(r => r.ReportNo),
            page, pageSize, r => new DevelopmentReportCatalog.ProgressRow(
                r.Department,
                r.SerialNumber,
                r.Trainee,
                r.Plan,
                r.ReportNo,
                Day(r.DueDate),
                Day(r.ReceivedOn),
                Day(r.CompletedOn),
                DevelopmentText.Short(r.Rating),
                r.AchievedPercent,
                r.BeStage == BeStage.None ? "" : r.BeStage.ToString()),
            ct);
    }

    /// <summary>
    /// Parameters: the received-on dates only. Criteria: the rating to count.
    /// The rating tile's number of received progress reports.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.CountRow>> ProgressReportRatingAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The rating defaults to "AE". Here it only sets the row's label through
        // DevelopmentText.Word; the counts below cover every rating.
        var rating = NonEmpty(req.Criteria1) ?? "AE";
        var q = ReportsIn(db, req.From, req.To);

        // The footer total counts every report in the window, and it is a separate query from the
        // row load below.
        var total = await q.CountAsync(ct);
        // One row per report is loaded, with only the short rating text filled in. The counts are
        // then taken in memory, per text: "AE", "ME", "BE" and "". If Short gives AE for 5
        // reports, ME for 3 and "" for 2, the row is label, 5, 3, 0, 2, 0 and the footer reads "10
        // progress reports".
        var shaped = await q.Select(r => new DevelopmentReportCatalog.ProgressRow("", "", "", "", 0, "", "", "", DevelopmentText.Short(r.Rating), 0, ""))
            .ToListAsync(ct);
        return new CountedRowsResult<CountRow>(
            [new CountRow(DevelopmentText.Word(rating), shaped.Count(r => r.Rating == "AE"), shaped.Count(r => r.Rating == "ME"),
                          shaped.Count(r => r.Rating == "BE"), shaped.Count(r => r.Rating == ""), 0)],
            1, total == 1 ? "1 progress report" : $"{total:N0} progress reports");
    }

    /// <summary>
    /// Parameters: none. Criteria: none.
    /// The lapsed tile's number of trainees past due: the top-left tile of the
    /// supervisors report.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.OutstandingRow>> ProgressReportLapsedAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The overdue list comes from ProgressRemindersService on the same context. The request,
        // page and pageSize are not read.
        var reminders = new ProgressRemindersService(db);
        var items = await reminders.OverdueAsync(ct);

        // A blank supervisor is shown as "(no supervisor)". DaysOverdue is the negated DaysLeft
        // floored at zero: -7 gives 7 and 3 gives 0. Rows are sorted by supervisor and then most
        // overdue first.
        var rows = items.Select(r => new DevelopmentReportCatalog.OutstandingRow(
            string.IsNullOrEmpty(r.Supervisor) ? "(no supervisor)" : r.Supervisor,
            r.Serial,
            r.Trainee,
            r.ReportNo,
            Day(r.DueDate),
            Day(r.SentOn),
            Day(r.ReceivedOn),
            Math.Max(0, -r.DaysLeft)))
            .OrderBy(r => r.Supervisor).ThenByDescending(r => r.DaysOverdue)
            .ToList();

        return new CountedRowsResult<OutstandingRow>(rows, rows.Count,
            ReportText.Of(rows.Count, "trainee", "trainees", "lapsed"));
    }

    /// <summary>
    /// Parameters: the received-on dates only. Criteria: the rating.
    /// The progress tile's office average for one rating: the average achieved
    /// percentage over the received reports carrying that rating, 0 when none.
    /// The AE, ME and BE tiles of the supervisors report.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.CountRow>> ProgressReportRatingAverageAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The rating defaults to "AE", and parse turns it into the label text and the Rating value
        // to filter on.
        var rating = NonEmpty(req.Criteria1) ?? "AE";
        var (text, value) = parse(rating);

        // The trainee's total achieved percentage is loaded once per matching report. A trainee
        // with 3 matching reports therefore weighs three times in the average.
        var values = await ReportsIn(db, req.From, req.To)
            .Where(x => x.Rating == value)
            .Select(x => x.Trainee!.TotalAchievedPercent)
            .ToListAsync(ct);

        // The Word result is trimmed and upper-cased before matching. "ME" and "BE" pick their
        // ratings, and any other result falls back to AE.
        static (string text, Rating value) parse(string rating)
        {
            switch (DevelopmentText.Word(rating).Trim().ToUpperInvariant())
            {
                case "ME":
                    return ("ME", Rating.MeetsExpectation);
                case "BE":
                    return ("BE", Rating.BelowExpectation);
                default:
                    return ("AE", Rating.AboveExpectation);
            }
        }

        // The average is taken only when there are values, because Average throws on an empty
        // sequence; with none the value is 0. Math.Round rounds halves to even by default, so 72.5
        // gives 72 and 73.5 gives 74.
        return new CountedRowsResult<CountRow>(
            [new CountRow(text, values.Count, 0, 0, 0,
                          values.Count > 0 ? (int)Math.Round(values.Average()) : 0)],
            1, values.Count == 1 ? "one report" : $"{values.Count:N0} reports");
    }

    /// <summary>
    /// Parameters: the supervisor's employee number only. Criteria: The trainee of the supervisor.
    /// </summary>
    public static Task<CountedRowsResult<DevelopmentReportCatalog.SummaryRow>> DevelopmentSupervisorsReportAsync(DataContext db, ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Here the supervisor comes from Parameter1 and the trainee name from Criteria1, which is
        // passed as given.
        var supervisorNo = NonEmpty(req.Parameter1);
        return buildSummary(db, supervisorNo, req.Criteria1,
            page, pageSize, ct);
    }

    /// <summary>
    /// This is shared by two entry points that read the supervisor and the trainee from different
    /// fields of the request. All trainee states are listed, and an optional trainee name narrows
    /// them.
    /// </summary>
    private static async Task<CountedRowsResult<DevelopmentReportCatalog.SummaryRow>> buildSummary(DataContext db, string? supervisorNo,
        string? traineeName, int page, int pageSize, CancellationToken ct)
    {
        if (supervisorNo is null)
            return new CountedRowsResult<DevelopmentReportCatalog.SummaryRow>(
                [], 0, "This report needs the supervisor.");

        var q = TraineesOf(db, supervisorNo, null);
        // The trainee name only narrows the list when at least one of the supervisor's postings
        // has exactly that name. An unknown name falls back to the full list, at the cost of one
        // extra AnyAsync query.
        if (!string.IsNullOrEmpty(traineeName))
        {
            var withName = q.Where(t => t.Employee!.Name == traineeName);
            if (await withName.AnyAsync(ct)) q = withName;
        }

        // Each row carries the department, serial, trainee, training and the trainee's
        // ReportsSentTotal.
        var proj = q.Select(p => new DevelopmentReportCatalog.SummaryRow(
            p.Department!.Name, p.SerialNumber,
            p.Employee!.Name,
            p.Training!.Name,
            p.ReportsSentTotal));

        // Rows are ordered by department and trainee before paging.
        return await CountedRowsResult<DevelopmentReportCatalog.SummaryRow>.PageOfAsync(
            proj.OrderBy(r => r.Department).ThenBy(r => r.Trainee),
            page, pageSize, ct);
    }

    /// <summary>
    /// Parameters: the received-on dates only. Criteria: the rating to count.
    /// The number of rated progress reports in the period carrying the chosen
    /// rating; the rating defaults to AE when nothing is selected.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.CountRow>> ProgressReportRatingNumberAsync
        (DataContext db, ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The rating defaults to "AE" when Criteria1 is empty.
        var rating = NonEmpty(req.Criteria1) ?? "AE";

        // This starts from the ProgressReports table directly rather than ReportsIn, so reports of
        // trainees without a serial number are counted too.
        var q = db.ProgressReports.AsNoTracking();

        // The bounds compare the full DateTime with ReceivedOn, with no truncation to the date.
        if (req.From is { } f) q = q.Where(r => r.ReceivedOn >= f);
        if (req.To is { } to) { q = q.Where(r => r.ReceivedOn <= to); }

        // The id, rating and date of each report in the window are loaded. Reports whose Rating is
        // the enum's default value are dropped in memory before counting.
        var reports = (await q.Select(r => new { r.Id, r.Rating, r.ReceivedOn }).ToListAsync(ct))
            .Where(r => r.Rating != default)
            .OrderBy(r => r.ReceivedOn).ThenBy(r => r.Id)
            .ToList();

        // The Word result is matched exactly against "ME" and "BE", with no trimming or change of
        // case. Any other result counts AboveExpectation.
        int total = DevelopmentText.Word(rating) switch
        {
            "ME" => reports.Count(r => r.Rating == Rating.MeetsExpectation),
            "BE" => reports.Count(r => r.Rating == Rating.BelowExpectation),
            _ => reports.Count(r => r.Rating == Rating.AboveExpectation),
        };

        // No rows are returned; the count field carries the total, and the footer repeats it.
        return new CountedRowsResult<CountRow>(
            [], total,
            total == 1 ? "1 file(s)" : $"{total:N0} file(s)");
    }


    // ------------------------------------------------------------------ Meetings

    /// <summary>
    /// Parameters: the department; the meeting dates. Criteria: the supervisor.
    /// </summary>
    public static Task<CountedRowsResult<DevelopmentReportCatalog.MeetingRow>> MeetingMinutesAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Both the department and the supervisor are optional here, and each filter applies only
        // when it is given.
        var department = NonEmpty(req.Parameter1);
        var supervisorNo = NonEmpty(req.Criteria1);

        // The date window is applied by ReportsIn, so only reports of trainees with a serial
        // number appear.
        var q = ReportsIn(db, req.From, req.To);
        if (department is not null) q = q.Where(r => r.Trainee!.Employee!.Department!.Name == department);
        if (supervisorNo is not null) q = q.Where(r => r.Trainee!.SupervisorEmployee!.EmployeeNo == supervisorNo);

        var proj = q.Select(r => new
        {
            r.Trainee!.SerialNumber,
            Trainee = r.Trainee.Employee!.Name,
            Category = r.Trainee.Training!.Name,
            r.MeetingDate,
            r.Held,
            r.Agenda,
            r.CoachAssessment
        });

        // Rows are ordered by meeting date alone. Held is shown as Yes or No, and a missing agenda
        // or assessment becomes an empty string.
        return CountedRowsResult<MeetingRow>.PageOfAsync(
            proj.OrderBy(r => r.MeetingDate),
            page, pageSize, r => new DevelopmentReportCatalog.MeetingRow(
                r.SerialNumber,
                r.Trainee,
                r.Category,
                Day(r.MeetingDate),
                r.Held ? "Yes" : "No",
                r.Agenda ?? "",
                r.CoachAssessment ?? ""),
            ct);
    }

    /// <summary>
    /// Parameters: the supervisor; the meeting dates. Criteria: nothing.
    /// The action status rows of the meetings and cases the committee reconvenes it on.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.ActionRow>> ActionStatusAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // A supervisor is required, and without one no query runs.
        var supervisorNo = NonEmpty(req.Parameter1);
        if (supervisorNo is null)
            return new CountedRowsResult<ActionRow>(
                [], 0, "This report needs the supervisor.");

        // Actions are selected through their meeting's supervisor, not through the trainee's.
        var q = db.CommitteeActions.AsNoTracking()
            .Where(a => a.Meeting!.SupervisorEmployee!.EmployeeNo == supervisorNo);

        // The bounds are compared with the meeting date as a full DateTime.
        if (req.From is { } f) q = q.Where(a => a.Meeting!.MeetingDate >= f);
        if (req.To is { } to) q = q.Where(a => a.Meeting!.MeetingDate <= to);

        // All matching actions are loaded, then ordered and formatted in memory. Every row is
        // returned, whatever page and pageSize are.
        var actions = await q.Select(a => new
        {
            Meeting = a.Meeting!.Name,
            a.Meeting.MeetingDate,
            a.Trainee!.SerialNumber,
            Trainee = a.Trainee.Employee!.Name,
            a.Kind,
            a.Description,
            AssignedTo = a.AssignedTo != null ? a.AssignedTo.Name : "",
            a.DueDate,
            Status = a.Status != null ? a.Status.Name : "",
            a.IsClosed,
        }).ToListAsync(ct);

        // The first column joins the meeting name and its formatted date, for example a meeting
        // named Review on 5 March gives "Review - " followed by Day's text.
        var shaped = actions
            .OrderBy(a => a.MeetingDate).ThenBy(a => a.SerialNumber)
            .Select(a => new DevelopmentReportCatalog.ActionRow(
                a.Meeting + " - " + Day(a.MeetingDate),
                a.SerialNumber,
                a.Trainee,
                a.Kind.ToString(),
                a.Description,
                a.AssignedTo,
                Day(a.DueDate),
                a.Status,
                a.IsClosed ? "Yes" : "No"))
            .ToList();

        // The footer counts the rows still open whose Kind name is "Action". Two open actions and
        // one open information item give two points carried forward.
        return new CountedRowsResult<ActionRow>(shaped, shaped.Count,
            ReportText.Of(shaped.Count(r => r.Closed == "No" && r.Type == "Action"), "point", "points", "carried forward"));
    }

    // ---------------------------------------------------------------- Promotions

    /// <summary>
    /// Parameter: the status.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.PromotionRow>> PromotionRequestsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The status comes from Parameter(req, 0) and is compared with each request's Label text.
        var status = Parameter(req, 0);

        var q = db.PromotionRequests.AsNoTracking();
        // The date tested is StatusDate, else RequestedOn, else CreatedOn. A request with no
        // status date that was requested on 2 March is judged by 2 March.
        if (req.From is { } f) q = q.Where(p => (p.StatusDate ?? p.RequestedOn ?? p.CreatedOn) >= f);
        if (req.To is { } to) q = q.Where(p => (p.StatusDate ?? p.RequestedOn ?? p.CreatedOn) <= to);

        // The status filter runs in memory because it compares Label output. Rows are then ordered
        // by the status value, with the newest status date first.
        var requests = (await q.Select(p => new
            {
                p.Status,
                p.Trainee!.SerialNumber,
                Trainee = p.Employee!.Name,
                p.Kind,
                Proposed = p.NewPosition ?? p.RequestedTitle ?? "",
                Grade = p.RequestedGrade ?? "",
                p.StatusDate,
                Plan = p.Trainee.Training!.Name,
            })
            .ToListAsync(ct))
            .Where(p => status is null || Label(p.Status) == status)
            .OrderBy(p => p.Status)
            .ThenByDescending(p => p.StatusDate)
            .ToList();

        // Proposed is taken from NewPosition, else RequestedTitle, else an empty string. Grade
        // falls back to an empty string in the same way.
        var shaped = requests.Select(p => new DevelopmentReportCatalog.PromotionRow(
            Label(p.Status),
            p.SerialNumber,
            p.Trainee,
            p.Kind.ToString(),
            p.Proposed,
            p.Grade,
            Day(p.StatusDate),
            p.Plan))
            .ToList();

        // Every row is returned, and the footer counts them.
        return new CountedRowsResult<DevelopmentReportCatalog.PromotionRow>(shaped, shaped.Count,
            ReportText.Of(shaped.Count, "request", "requests"));
    }

    /// <summary>
    /// Parameter: the status.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.RedesignationRow>> PositionRedesignationsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The status is matched against the Label text in memory after loading.
        var status = Parameter(req, 0);

        var q = db.PositionRedesignations.AsNoTracking();
        // The date tested is EffectiveDate, else RequestedOn, else CreatedOn.
        if (req.From is { } from) q = q.Where(r => (r.EffectiveDate ?? r.RequestedOn ?? r.CreatedOn) >= from);
        if (req.To is { } to) q = q.Where(r => (r.EffectiveDate ?? r.RequestedOn ?? r.CreatedOn) <= to);

        // NewPosition joins title and grade with " / ", taking the named entities first and the
        // requested text otherwise. A null NewTitle with RequestedTitle "Analyst" and NewGrade
        // named "G5" gives "Analyst / G5". MemoRef takes MemoNo, else Number.
        var requests = (await q.Select(r => new
            {
                r.Trainee!.SerialNumber,
                Trainee = r.Trainee.Employee!.Name,
                r.EffectiveDate,
                r.Status,
                NewPosition = (r.NewTitle != null ? r.NewTitle.Name : r.RequestedTitle ?? "") + " / "
                              + (r.NewGrade != null ? r.NewGrade.Name : r.RequestedGrade ?? ""),
                PreviousValues = (r.OldTitle != null ? r.OldTitle.Name : "") + " / "
                                 + (r.OldGrade != null ? r.OldGrade.Name : ""),
                MemoRef = r.MemoNo ?? r.Number,
            })
            .ToListAsync(ct))
            .Where(r => status is null || Label(r.Status) == status)
            .OrderBy(r => r.EffectiveDate)
            .ToList();

        // Rows are ordered by effective date and every row is returned.
        var rows = requests.Select(r => new DevelopmentReportCatalog.RedesignationRow(
            r.SerialNumber,
            r.Trainee,
            Day(r.EffectiveDate),
            Label(r.Status),
            r.NewPosition,
            r.PreviousValues ?? "",
            r.MemoRef ?? ""))
            .ToList();

        return new CountedRowsResult<DevelopmentReportCatalog.RedesignationRow>(rows, rows.Count,
            ReportText.Of(rows.Count, "request", "requests"));
    }

    // ---------------------------------------------------------- Outside activities

    /// <summary>
    /// Parameter: the status. Criteria: none.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.QualificationRow>> OutsideTrainingActivitiesAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        var status = Parameter(req, 0);

        // The window is tested against the activity's EndDate.
        var q = db.TraineeActivities.AsNoTracking();
        if (req.From is { } f) q = q.Where(a => a.EndDate >= f);
        if (req.To is { } to) q = q.Where(a => a.EndDate <= to);

        // Type joins the activity type name with the locality name, or with the level when there
        // is no locality. Institute adds province and country only when a province is set.
        var activities = (await q.Select(a => new
            {
                Trainee = a.Trainee!.Employee!.Name,
                a.Title,
                Type = $"{a.ActivityKind!.Type!.Name} - {(a.Locality != null ? a.Locality.Name : a.ActivityKind.ActivityLevel)}",
                Institute = a.Province == null ? a.Institute : $"{a.Institute}, {a.Province}, {a.Country}",
                a.Status,
                a.EndDate,
            })
            .ToListAsync(ct))
            .Where(a => status is null || Label(a.Status) == status)
            .OrderBy(a => a.Trainee)
            .ThenByDescending(a => a.EndDate)
            .ToList();

        // Rows are sorted by trainee and then latest end date, and every row is returned.
        var rows = activities.Select(a => new DevelopmentReportCatalog.QualificationRow(
            a.Trainee,
            a.Title,
            a.Type,
            a.Institute ?? "",
            Label(a.Status),
            Day(a.EndDate)))
            .ToList();

        return new CountedRowsResult<DevelopmentReportCatalog.QualificationRow>(rows, rows.Count,
            ReportText.Count("activity requests", rows.Count));
    }

    // -------------------------------------------------------------------- Policies

    public static async Task<CountedRowsResult<DevelopmentReportCatalog.LineRow>> RecievedDevelopmentPlansAsync1(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Every policy document is counted; the request is not read and no rows are returned.
        int total = await db.PolicyDocuments.CountAsync(ct);
        return new CountedRowsResult<LineRow>(
            [], total, total == 1 ? "1 document(s)" : $"{total:N0} document(s)");
    }

    // The view records of policy documents, newest first.
    private static async Task<CountedRowsResult<DevelopmentReportCatalog.LineRow>> PolicyAccessAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Only "View" actions are listed. Null bounds are written into the query itself, so an
        // absent From or To lets every date through. The time is formatted as day, short month,
        // year, hours and minutes, newest first.
        var rows = await db.PolicyDocumentAccesses.AsNoTracking()
            .Include(a => a.PolicyDocumentVersion).ThenInclude(v => v!.Document)
            .Include(a => a.User)
            .Where(a => a.Action == "View")
            .Where(a => req.From == null || a.CreatedOn >= req.From)
            .Where(a => req.To == null || a.CreatedOn <= req.To)
            .OrderByDescending(a => a.CreatedOn)
            .Select(a => new LineRow(
                a.PolicyDocumentVersion!.Document!.Title,
                a.PolicyDocumentVersion.VersionLabel,
                a.User != null ? a.User.UserName! : "",
                a.CreatedOn.ToString("dd MMM yyyy HH:mm"),
                a.Ip ?? "",
                a.UserAgent ?? ""))
            .ToListAsync(ct);
        return new CountedRowsResult<LineRow>(rows, rows.Count,
            rows.Count == 1 ? "1 access record" : $"{rows.Count:N0} access records");
    }

    // ------------------------------------------------------------------- Analysis

    /// <summary>
    /// Parameter: the progress status.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.PromotionRow>> PromotionIntentionsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // All postings with a pending promotion title and a promotion status are loaded, then
        // filtered in memory. The Parameter1 value matches either the status label or the pending
        // title's name. A value equal to a title name therefore keeps every posting with that
        // title, whatever its status.
        var promotionIntentions = (await db.TraineePostings.AsNoTracking()
            .Include(t => t.Employee).ThenInclude(e => e!.Department)
            .Include(t => t.PendingPromotionTitle)
            .Where(t => t.PendingPromotionTitle != null && t.PromotionStatus != null)
            .ToListAsync(ct))
            .Where(t => NonEmpty(req.Parameter1) is not { } status || Label(t.PromotionStatus!.Value) == status
                        || t.PendingPromotionTitle!.Name == status)
            .Where(t => req.From is not { } f || t.PromotionStatusDate >= f)
            .Where(t => req.To is not { } to || t.PromotionStatusDate <= to)
            .ToList();

        // The version column pluralises on the count: 1 gives "1 previous version" and 3 gives "3
        // previous versions". The grade interval, when present, is added through
        // DevelopmentText.Parenthetical.
        var rows = promotionIntentions.Select(t => new DevelopmentReportCatalog.PromotionRow(
            Label(t.PromotionStatus!.Value),
            t.SerialNumber,
            t.Employee!.Name,
            ReportText.Of(t.PromotionCount, "time", "times", "not yet"),
            $"{t.PendingPromotionTitle!.Title}{DevelopmentText.Parenthetical(t.PendingPromotionGradeInterval?.Name)}",
            $"{t.ReconfirmationVersionCount:N0} previous version{(t.ReconfirmationVersionCount == 1 ? "" : "s")}",
            Day(t.PromotionStatusDate),
            t.PromotionRemarks))
            .ToList();

        return new CountedRowsResult<DevelopmentReportCatalog.PromotionRow>(rows, rows.Count,
            ReportText.Of(rows.Count, "request", "requests"));
    }

    /// <summary>
    /// All committee cases are loaded with trainee, meeting and actions. The window then tests the
    /// meeting date, or the case's creation date when there is no meeting date, in memory.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.KpiRow>> KpiIndicatorAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        var cases = (await db.CommitteeCases.AsNoTracking()
                .Include(c => c.Trainee).ThenInclude(t => t!.Employee)
                .Include(c => c.CommitteeMeeting)
                .Include(c => c.Actions)
                .ToListAsync(ct))
            .Where(c => req.From is not { } f
                        || (c.CommitteeMeeting!.MeetingDate ?? c.CreatedOn) >= f)
            .Where(c => req.To is not { } to
                        || (c.CommitteeMeeting!.MeetingDate ?? c.CreatedOn) <= to)
            .OrderBy(c => c.CommitteeMeeting!.MeetingDate ?? c.CreatedOn)
            .ToList();

        // Information and action items are counted over the actions of every case in the window.
        int information = cases.SelectMany(c => c.Actions).Count(a => a.Kind == CommitteeItemKind.Information);
        int action = cases.SelectMany(c => c.Actions).Count(a => a.Kind == CommitteeItemKind.Action);
        // The closed column adds closed cases to closed actions, so one closed case with 2 closed
        // actions adds 3. The last column counts cases in the Letter, Warning or Extension stage,
        // so it equals the sum of those three stage columns.
        return new CountedRowsResult<DevelopmentReportCatalog.KpiRow>(
            [
                new KpiRow(
                DevelopmentCatalog.assesmentLevel,information, action,
                cases.Count(c => c.Stage == CommitteeCaseStage.Letter),
                cases.Count(c => c.Stage == CommitteeCaseStage.Warning),
                cases.Count(c => c.Stage == CommitteeCaseStage.Extension),
                cases.Count(c => c.IsClosed) + cases.SelectMany(c => c.Actions).Count(a => a.IsClosed),
                cases.Count(c => c.Stage == CommitteeCaseStage.Letter || c.Stage== CommitteeCaseStage.Warning || c.Stage== CommitteeCaseStage.Extension)),
            ],
            1,
            cases.Count == 1 ? "1 case" : $"{cases.Count:N0} cases");
    }

    /// <summary>
    /// Criteria: the supervisor's employee number. Parameter: the trainee.
    /// </summary>
    public static async Task<CountedRowsResult<DevelopmentReportCatalog.SummaryRow>> DevelopmentSupervisorsSummaryAsync
        (DataContext db, ReportRequest req, int page, int pageSize, CancellationToken ct = default)
        => await buildSummary(db, req.Criteria1, Parameter(req, 0), page, pageSize, ct);

    // ----------------------------------------------------------------- Catalogue

    public static async Task<CountedRowsResult<DevelopmentReportCatalog.LineRow>> PolicyDocumentStatusAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Versions superseded by a later one; the document's current version has none.
        var revision = await db.PolicyDocumentVersions.AsNoTracking().CountAsync(v => v.SupersedesId != null, ct);

        // The second count runs after the first, inside the text. With 12 versions of which 4 have
        // a SupersedesId, the text reads "4 of 12".
        return new CountedRowsResult<LineRow>([], 0,
            $"The available document files, their types and their current statuses below. {revision:N0} of {await db.PolicyDocumentVersions.AsNoTracking().CountAsync(ct):N0} versions are superseded revisions, not separate documents.");
    }

    private static async Task<CountedRowsResult<DevelopmentReportCatalog.LineRow>> PolicyWorkflowAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // The two counts run one after the other. Documents with no status are not counted among
        // those not approved.
        return new CountedRowsResult<LineRow>([], 0,
            $"Of the {await db.PolicyDocuments.AsNoTracking().CountAsync(ct):N0} documents, {await db.PolicyDocuments.AsNoTracking().CountAsync(d => d.DocumentStatus != null && d.DocumentStatus.Name != "Approved", ct):N0} are not approved.");
    }

    private static async Task<CountedRowsResult<DevelopmentReportCatalog.LineRow>> PolicyReviewAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // Every policy document is counted, and the number is placed in the fixed sentence.
        return new CountedRowsResult<LineRow>([], 0,
            $"{await db.PolicyDocuments.AsNoTracking().CountAsync(ct):N0} documents have a live or overdue review cycle, set when their current version is published for review.");
    }

    private static async Task<CountedRowsResult<DevelopmentReportCatalog.LineRow>> AiDecisionsAsync(DataContext db,
        ReportRequest req, int page, int pageSize, CancellationToken ct = default)
    {
        // This returns a fixed sentence with no rows and does not touch the database.
        return new CountedRowsResult<LineRow>([], 0,
            "Each decision separates the system recommendation, the human reviewer, the final decision and any override reason.");
    }
}
