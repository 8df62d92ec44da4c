/*
 * Builds one printable table report for a development-programme page, chosen by the report kind.
 * The caller passes the filter, the branding, the database context, the current date and an
 * optional set of trainee ids the caller may see. The method first works out the date window and
 * the subtitle. Each case then queries the context, shapes the results into row records or
 * anonymous objects, and passes them to the local table helper, which hands everything to
 * DevelopmentReportBuilder. Several pages first count their matching records and, above a limit,
 * return the report from Deferred.Create instead, so very large tables are not built.
 */
using System.Diagnostics;
using Best.Server.Abstractions.Reporting;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

public static partial class DevelopmentReportCatalog
{
    public static async Task<XtraReport> CreateAsync(DevelopmentReportFilter filter,
        DevelopmentReportKind kind, ReportBrand brand, HumanResourceDbContext db,
        DateTime today, HashSet<int>? visible = null)
    {
        // Writes every request parameter and a UTC timestamp in round-trip format to the trace
        // output, so a rendered report can be matched to the filter that produced it.
        Trace.WriteLine($"[devreport] {kind} ReportId={filter.ReportId} Mode={filter.Mode} asAt={filter.AsAt:d} From={filter.From:d} To={filter.To:d} Confirmed={filter.ConfirmedOnly} UTC={DateTime.UtcNow:O}");

        // Period mode reports over the range from..to, while any other mode reads the state as at
        // one date; the flag decides the subtitle, the file name and several date filters below.
        var period = filter.Mode == DevelopmentReportMode.Period;
        // With no From, the range starts at midnight 30 days before today; .Date drops any time
        // part, so a today of 10:30 still yields a midnight start.
        var from = (filter.From ?? today.Date.AddDays(-30)).Date;
        var to = (filter.To ?? today).Date;
        // The exclusive upper bound is midnight after the last day, so a filter written as `<
        // toEnd` keeps entries stamped at any time on the To day itself.
        var toEnd = to.AddDays(1);
        // The as-at date defaults to today; it feeds the subtitle and the Manpower Structure page.
        var asAt = (filter.AsAt ?? today).Date;
        // The subtitle is either "d MMMM yyyy to d MMMM yyyy" for a period or "As at d MMMM yyyy",
        // so every page built through table shares the same heading line.
        var subtitle = period ? $"{from:d MMMM yyyy} to {to:d MMMM yyyy}" : $"As at {asAt:d MMMM yyyy}";

        // Local helper that fills the builder options from the brand and the captured subtitle.
        // Each column names a header, the row property it reads, a relative width and an optional
        // alignment. The footer defaults to the row count, so rows.Count decides "N record(s)".
        // The display name replaces spaces with underscores and adds the date range or today, e.g.
        // "Pending IDPs" becomes Pending_IDPs_ followed by yyyyMMdd-yyyyMMdd in period mode.
        XtraReport table(string title, IReadOnlyList<ReportColumn> columns, System.Collections.IList rows,
            string? group = null, bool landscape = false, string? footer = null) =>
            DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options
            {
                Organisation = brand.Organisation, Tagline = brand.AddressAndContact, BrandColor = brand.BrandColor,
                BandPicturePath = brand.BandPicturePath,
                Title = title, Subtitle = subtitle,
                Columns = columns, Rows = rows, GroupField = group, Landscape = landscape,
                Footer = footer ?? $"{rows.Count} record(s)",
                DisplayName = title.Replace(' ', '_') + "_" + (period ? $"{from:yyyyMMdd}-{to:yyyyMMdd}" : today.ToString("yyyyMMdd")),
            });

        // Every case returns a report, so control reaches the throw after the switch only for a
        // kind with no case here.
        switch (kind)
        {
            // ---------------- History list pages: the exact caught rows -------------
            case DevelopmentReportKind.MeetingsList:
                // The meeting list honours ConfirmedOnly and the from..toEnd window but not the
                // visible set. Far-aligned columns hold the numeric counts.
                return table("DCMC Meetings Report", [
                    new("Meeting", "Serial", 0.35f), new("Date", "Date", 0.25f), new("Status", "Status", 0.25f),
                    new("Confirmed by", "ConfirmedBy", 0.45f), new("Confirmed on", "ConfirmedOn", 0.3f),
                    new("Cases", "Cases", 0.15f, HorzAlignment.Far), new("Actions", "Actions", 0.15f, HorzAlignment.Far),
                    new("Open actions", "OpenActions", 0.2f, HorzAlignment.Far), new("Minutes", "Minutes", 0.5f)],
                    History.DevelopmentMeetingList.Rows(await History.DevelopmentMeetingList.QueryAsync(filter.ConfirmedOnly, from, toEnd)));

            // The approvals query applies the visible set, the trainee, the window and
            // ConfirmedOnly. The department filter is applied afterwards in memory.
            case DevelopmentReportKind.ApprovalsList:
                {
                    // rows stays a lazy sequence, so both Rows(rows) and the footer's Count()
                    // enumerate the filtered query result; a null Department keeps every row.
                    var rows = (await History.ApprovalList.QueryAsync(visible, filter.Trainee, from, toEnd, filter.ConfirmedOnly))
                        .Where(a => filter.Department == null || a.Department == filter.Department);
                    // Grouping by Department prints one band per department, and the footer counts
                    // approvals rather than using the default record wording.
                    return table("Supervision Approvals Report", [
                        new("Plan", "SerialNumber", 0.3f), new("Department", "Department", 0.35f), new("Trainee", "Trainee", 0.5f),
                        new("Supervisor", "Supervisor", 0.5f), new("Date", "Date", 0.25f), new("Confirmed by", "ConfirmedBy", 0.45f),
                        new("Confirmed on", "ConfirmedOn", 0.3f), new("Attached", "Attached", 0.2f, HorzAlignment.Far), new("Notes", "Notes", 0.7f)],
                        History.ApprovalList.Rows(rows), "Department", footer: $"{rows.Count()} approval(s)");
                }

            // -------------------------------- Dashboard pages ----------------------
            case DevelopmentReportKind.Pending:
                // Not approved yet — who it's with and how long it has waited (item 32).
                if (await db.DevelopmentPlans.Where(p => p.ApprovalStep != PlanApprovalStep.Approved)
                        .CountAsync(p => visible == null || visible.Contains(p.TraineeId)) > 40)
                    return Deferred.Create("Pending IDPs",
                        "Open plans not yet approved, with the office they are with and how long each has waited.", brand);
                {
                    // Reached only when 40 or fewer unapproved plans fall within the visible set.
                    // A plan with no approval step shows "Not started". Days is the whole-day gap
                    // from the Since date to today, e.g. a plan waiting since three days ago shows
                    // "3". It stays blank when Since is null.
                    var rows = (await HumanResource.DevelopmentDashboard.PendingPlansAsync(db, visible))
                        .Select(p => new PendingRow(p.Department, p.SerialNumber, p.Trainee, p.PlanType.Label(),
                            p.StartDate.Day(), p.ApprovalStep?.Text() ?? "Not started",
                            p.Since.Day(), p.Since == null ? "" : $"{(today - p.Since.Value.Date).TotalDays:0}"));
                    // Grouped by Department; ToList is needed because the builder takes an IList,
                    // not a lazy sequence.
                    return table("Pending IDPs", [
                        new("Department", "Department", 0.4f), new("Plan", "SerialNumber", 0.5f), new("Trainee", "Trainee", 0.5f),
                        new("Type", "Type", 0.25f), new("Start", "Start", 0.25f), new("With", "With", 0.4f),
                        new("Since", "Since", 0.25f), new("Days", "Days", 0.15f, HorzAlignment.Far)],
                        rows.ToList(), "Department");
                }

            case DevelopmentReportKind.Delegations:
                // On their desk now. "Restricted to their own" per the caller.
                {
                    // A null TraineeIds keeps every delegation line, and a list limits the lines
                    // to those trainees.
                    var ids = filter.TraineeIds?.ToList();
                    // Turns one delegation into one row per kept line. The label joins the serial
                    // with the from and to names, and missing trainee or employee names become
                    // empty text.
                    var delegation = (Delegation d) => d.Lines
                        .Where(l => ids == null || ids.Contains(l.TraineeId))
                        .Select(l => new DelegationRow($"{d.SerialNumber}: {d.FromEmployee?.Name} to {d.ToEmployee?.Name}",
                            l.Trainee?.Employee?.Name ?? "", $"{d.DateFrom.Day()} - {d.DateTo.Day()}", d.ToEmployee?.Name ?? ""));

                    // Keeps confirmed delegations that are not yet approved and overlap the
                    // window. In period mode a delegation must end on or after from; in every mode
                    // it must start before toEnd. The includes load lines, trainees, employees and
                    // both parties, because the row lambda reads them after ToListAsync.
                    var rows =
                        (await db.Delegations
                            .Include(d => d.Lines).ThenInclude(l => l.Trainee).ThenInclude(t => t!.Employee)
                            .Include(d => d.FromEmployee).Include(d => d.ToEmployee)
                            .Where(d => d.Status == DelegationStatus.Confirmed && d.ApprovalStep != DelegationApprovalStep.Approved
                                && (!period || d.DateTo >= from) && d.DateFrom < toEnd)
                            .ToListAsync()).SelectMany(delegation).ToList();
                    // No group field, so the delegation rows print as one flat table with the
                    // default record-count footer.
                    return table("Delegations", [
                        new("Delegation", "Plan", 0.5f), new("Trainee", "Trainee", 0.55f), new("Period", "Period", 0.4f), new("On desk of", "OnDesk", 0.5f)],
                        rows);
                }

            case DevelopmentReportKind.Trainees:
                // The register itself — search, show X per page, ordering (items 27, 33).
                {
                    // With no narrowing filter, ActiveOnly not explicitly false and more than 60
                    // visible trainees, the page is deferred. Serial, employee and assignment
                    // filters do not count towards this check.
                    if (filter.Department == null && filter.Supervisor == null && filter.Coach == null
                        && filter.PositionTitle == null && filter.Track == null && filter.Rotation == null
                        && filter.Search == null && filter.ActiveOnly != false
                        && await db.Trainees.Where(t => visible == null || visible.Contains(t.Id)).CountAsync() > 60)
                        return Deferred.Create("Trainee Section",
                            "Choose what you need here ... a department, a supervisor, a track, or a rotation date.", brand);

                    // The base query respects the visible set. AsQueryable types q as IQueryable
                    // so each optional filter below can reassign it and still run in the database.
                    var q = db.Trainees.AsNoTracking().Where(t => visible == null || visible.Contains(t.Id))
                        .AsQueryable();
                    // Department matches on the posting's department title, while the Department
                    // column below comes from the employee's position.
                    if (filter.Department != null)
                        q = q.Where(t => t.Posting!.Department.Title == filter.Department);
                    // Matches a trainee holding any position under that supervisor, past or
                    // present.
                    if (filter.Supervisor != null) q = q.Where(t => t.Positions.Any(pos => pos.SupervisorId == filter.Supervisor));
                    // Only a coach assignment flagged current counts.
                    if (filter.Coach != null) q = q.Where(t => t.Coaches.Any(c => c.PersonId == filter.Coach && c.IsCurrent));
                    if (filter.PositionTitle != null)
                        q = q.Where(t => t.Posting != null && t.Posting.TraineePosition != null
                            && t.Posting.TraineePosition.Title == filter.PositionTitle);
                    // Track matches the label of any of the trainee's plans, archived or not.
                    if (filter.Track != null)
                        q = q.Where(t => t.DevelopmentPlans.Any(p => p.LookupValue != null && p.LookupValue.Label == filter.Track));
                    if (filter.Rotation != null)
                        q = q.Where(t => t.Rotations.Any(r => r.Department != null && r.Department.Title == filter.Rotation));
                    if (filter.Search != null)
                    {
                        // Both sides are lowered and the search is trimmed, so "  Ali " matches
                        // names or serials containing "ali" in any case.
                        var s = filter.Search.Trim().ToLower();
                        q = q.Where(t => t.Employee!.Name.ToLower().Contains(s)
                            || (t.Employee.SerialNumber != null && t.Employee.SerialNumber.ToLower().Contains(s)));
                    }
                    // A null ActiveOnly behaves like true: only trainees whose status is OnTrack
                    // stay unless the caller passes false.
                    if (filter.ActiveOnly != false) q = q.Where(t => t.TrackStatus == TraineeTrackStatus.OnTrack);

                    // A specific serial, however it is written (case-insensitive).
                    if (!string.IsNullOrWhiteSpace(filter.SerialNumber))
                    {
                        // Unlike Search, this needs the whole serial to match after trimming and
                        // lowering.
                        var serial = filter.SerialNumber.Trim().ToLower();
                        q = q.Where(t => t.Employee!.SerialNumber != null && t.Employee.SerialNumber.ToLower() == serial);
                    }

                    // A single person.
                    if (filter.EmployeeId != null)
                        q = q.Where(t => t.EmployeeId == filter.EmployeeId);

                    // The trainees whose active (not archived) plan carries the caller
                    // as supervisor or coach.
                    if (filter.AssignedTo == AssignType.Supervisor)
                        q = q.Where(t => t.DevelopmentPlans.Any(p => p.ArchivedAt == null && p.SupervisorId == filter.EmployeeId.Value));
                    else if (filter.AssignedTo == AssignType.Coach)
                        q = q.Where(t => t.DevelopmentPlans.Any(p => p.ArchivedAt == null && p.CoachId == filter.EmployeeId.Value));

                    // In period mode the register lists only trainees hired on or after the start
                    // of the range.
                    if (period) q = q.Where(t => t.HiredOn >= from);

                    // Projects the columns in the database, ordered by employee name. Missing
                    // titles and serials become empty text, so the row records never hold null
                    // strings.
                    var all = await q.OrderBy(t => t.Employee!.Name)
                        .Select(t => new
                        {
                            t.Id,
                            Department = t.Employee!.Position!.Department!.Title ?? "",
                            t.Employee.Name,
                            SerialNumber = t.Employee.SerialNumber ?? "",
                            Track = t.DevelopmentTrack!.Label ?? "",
                            Current = t.TraineePosition!.Title ?? t.Posting!.TraineePosition!.Title ?? "",
                            Target = t.Posting!.PositionLine!.Title ?? "",
                            SupervisorId = t.EmployeeSupervisorId(),
                            CoachId = t.PlanCoachId(),
                        })
                        .ToListAsync();
                    // traineeIds stays an unexecuted query, so the plan query below embeds it as a
                    // subquery carrying all the filters applied to q.
                    var traineeIds = q.Select(t => t.Id);

                    // Loads the non-archived plans of exactly the listed trainees in one round
                    // trip instead of one query per trainee.
                    var plans = await db.DevelopmentPlans.Where(p => p.ArchivedAt == null && p.TraineeId != null
                            && traineeIds.Contains(p.TraineeId!.Value)).ToListAsync();
                    // All people are loaded into an id-to-name map, so supervisor and coach ids
                    // resolve without further queries.
                    var names = await db.People.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name);

                    var rows = all.Select(t =>
                    {
                        // If a trainee has several active plans, the first one loaded is shown.
                        var plan = plans.FirstOrDefault(p => p.TraineeId == t.Id);
                        // Unknown ids give an empty name. A trainee without a plan shows "(none)"
                        // and a blank Achieved. The "0.##" format prints 66.666 as "66.67%" and 50
                        // as "50%".
                        return new TraineeRow(t.Department, t.Name,
                            t.SerialNumber, t.Track,
                            t.Current,
                            t.Target,
                            t.SupervisorId == null ? "" : names.GetValueOrDefault(t.SupervisorId.Value, ""),
                            t.CoachId == null ? "" : names.GetValueOrDefault(t.CoachId.Value, ""),
                            plan?.SerialNumber ?? "(none)", plan == null ? "" : $"{plan.AchievedTotal:0.##}%");
                    });
                    // The footer counts the projected trainees, which matches the row count since
                    // each trainee yields exactly one row.
                    return table("Trainee Section", [
                        new("Department", "Department", 0.4f), new("Trainee", "Name", 0.5f), new("Serial", "Serial", 0.25f),
                        new("Track", "Track", 0.25f), new("Current", "Current", 0.4f), new("Target", "Target", 0.4f),
                        new("Supervisor", "Supervisor", 0.4f), new("Coach", "Coach", 0.4f),
                        new("Plan", "Plan", 0.25f), new("Achieved", "Achieved", 0.2f, HorzAlignment.Far)],
                        rows.ToList(), "Department", footer: $"{all.Count} trainee(s)");
                }

            // ------------------------------- Reports pages -------------------------
            case DevelopmentReportKind.Positions:
                // The execution structure — who holds what, who each position reports
                // to. Built and maintained under Position Structure separately
                // (item 35); the report only gathers it.
                {
                    // Loads every trainee's current position and name once, so holders are matched
                    // to positions in memory.
                    var holders = await db.Trainees.AsNoTracking()
                        .Select(t => new { t.CurrentPositionId, Name = t.Employee!.Name })
                        .ToListAsync();
                    // Only active execution positions, sorted by division title and then position
                    // number. Null references become empty text in the projection.
                    var rows = await db.Positions
                        .Where(p => p.IsActive && p.Kind == PositionKind.Execution)
                        .Select(p => new {
                            p.Id, Division = p.Division == null ? "" : p.Division.Title, p.PositionNo,
                            p.Title, Grade = p.Grade == null ? "" : p.Grade.Title,
                            Department = p.Department == null ? "" : p.Department.Title,
                            ReportsTo = p.Supervisor == null || p.Supervisor.Employee == null
                                ? "" : p.Supervisor.Employee.Name })
                        .OrderBy(p => p.Division).ThenBy(p => p.PositionNo)
                        .ToListAsync();
                    // Each position lists the names of all trainees whose current position is that
                    // one, comma-separated, or nothing when vacant.
                    return table("Positions Report", [
                        new("Division", "Division", 0.5f), new("Position No.", "PositionNo", 0.3f), new("Title", "Title", 0.5f),
                        new("Grade", "Grade", 0.3f), new("Department", "Department", 0.5f), new("Reports to", "ReportsTo", 0.5f),
                        new("Current trainee", "Holders", 0.7f)],
                        rows.Select(p => new PositionRow(p.Division, p.PositionNo, p.Title, p.Grade, p.Department, p.ReportsTo,
                            string.Join(", ", holders.Where(h => h.CurrentPositionId == p.Id).Select(h => h.Name)))).ToList());
                }

            case DevelopmentReportKind.MeetingsKpi:
                // DCMC per-meeting KPI table — CaseStage/MeetingDate only, no Lookup join.
                {
                    // ConfirmedOnly picks confirmed meetings only; otherwise any meeting whose
                    // lifecycle is not Active is kept.
                    var confirmedOnly = filter.ConfirmedOnly;
                    // In period mode the meeting date must fall in the window. Including Cases
                    // lets the stage counts below run in memory.
                    var meetings = await db.CommitteeMeetings
                        .Where(m => confirmedOnly ? m.Lifecycle == CommitteeLifecycle.Confirmed
                                                  : m.Lifecycle != CommitteeLifecycle.Active)
                        .Where(m => !period || (m.MeetingDate >= from && m.MeetingDate < toEnd))
                        .OrderBy(m => m.MeetingDate)
                        .Include(m => m.Cases)
                        .ToListAsync();

                    // Materialising the ids lets Contains become a single IN filter for the item
                    // query.
                    var meetingIds = meetings.Select(m => m.Id).ToList();
                    // Only the meeting id, kind and closed flag are fetched, which is all the
                    // counts need.
                    var actions = await db.CommitteeItems.AsNoTracking()
                        .Where(i => meetingIds.Contains(i.CommitteeMeetingId))
                        .Select(i => new { i.CommitteeMeetingId, i.Kind, i.IsClosed })
                        .ToListAsync();

                    // One row per meeting: cases counted by stage, items counted by kind, and open
                    // actions as Action items not closed. A meeting with two Action items, one
                    // closed, shows Actions 2 and Open actions 1.
                    var rows = meetings.Select(m => new KpiRow(
                        m.SerialNumber, m.MeetingDate.Day(),
                        m.Cases.Count(c => c.Stage == BeStage.Information),
                        m.Cases.Count(c => c.Stage == BeStage.Action),
                        m.Cases.Count(c => c.Stage == BeStage.Surveillance),
                        actions.Count(a => a.CommitteeMeetingId == m.Id && a.Kind == CommitteeItemKind.Action),
                        actions.Count(a => a.CommitteeMeetingId == m.Id && a.Kind == CommitteeItemKind.Decision),
                        actions.Count(a => a.CommitteeMeetingId == m.Id && a.Kind == CommitteeItemKind.Action && !a.IsClosed)))
                        .ToList();

                    // All count columns are Far-aligned. The rows stay in meeting-date order
                    // because the meeting query sorted them.
                    return table("Meetings KPI", [
                        new("Meeting", "Serial", 0.35f), new("Date", "Date", 0.25f),
                        new("Information cases", "InfoCases", 0.45f, HorzAlignment.Far),
                        new("Action cases", "ActionCases", 0.45f, HorzAlignment.Far),
                        new("Surveillance cases", "SurveillanceCases", 0.55f, HorzAlignment.Far),
                        new("Agreed actions", "Actions", 0.45f, HorzAlignment.Far),
                        new("Decisions", "Decisions", 0.5f, HorzAlignment.Far),
                        new("Open actions", "OpenActions", 0.45f, HorzAlignment.Far)],
                        rows);
                }

            // Without an explicit AsAt date this page returns the deferred report instead of a
            // table.
            case DevelopmentReportKind.ManpowerAtRotation:
                // A structure statement read at the date it says — a position with
                // no trainee on it that day shows as vacant (item 34). Built under
                // Position Structure; this only gathers it.
                if (filter.AsAt == null)
                    return Deferred.Create("Manpower Structure",
                        "Choose a date to show the structure as it was on that day. Leave no date to show it as it stands now.", brand);
                {
                    // Read at the date it says (item 34): which trainee held each
                    // position on that day.
                    var at = asAt.Date;

                    // Loads the active execution positions with division, grade and department,
                    // since the row step reads those titles.
                    var positions = await db.Positions.Where(p => p.IsActive && p.Kind == PositionKind.Execution)
                        .Include(p => p.Division).Include(p => p.Grade).Include(p => p.Department)
                        .ToListAsync();
                    // With no visible set, placed stays null and each position queries its own
                    // holders. Otherwise all postings covering the date are loaded once, so each
                    // position can filter them in memory.
                    var placed = visible == null ? (List<TraineePosition>?)null
                        : await db.TraineePositions.Where(p => p.FromDate <= at && (p.ToDate == null || p.ToDate >= at)).ToListAsync();

                    // Rows are anonymous objects whose property names must match the column field
                    // names below.
                    var rows = new List<object>();
                    foreach (var p in positions)
                    {
                        string holder;
                        if (placed == null)
                        {
                            // A posting covers the date when FromDate <= at and ToDate is null or
                            // >= at, both ends inclusive. The names of all trainees covering the
                            // position are joined with commas.
                            holder = string.Join(", ", await db.TraineePositions
                                .Where(q => q.PositionId == p.Id && q.FromDate <= at && (q.ToDate == null || q.ToDate >= at))
                                .Join(db.Trainees, a => a.TraineeId, t => (int?)t.Id, (a, t) => t.Employee!.Name)
                                .ToListAsync());
                        }
                        else
                        {
                            // Visible trainees whose posting to that position covers `at`,
                            // each listed in its own right, never merged into one.
                            var burden = placed.Where(q => q.FromDate <= at
                                    && (q.ToDate == null || q.ToDate >= at))
                                .Join(db.Trainees.Include(t => t.Employee), a => a.TraineeId, t => (int?)t.Id, (a, t) => new { a.PositionId, a.BurdenPercent, t })
                                .Where(x => x.PositionId == p.Id && visible!.Contains(x.t.Id));
                            // The join runs in memory over the trainees and their employees. Only
                            // visible trainees posted to this position are named, each separately.
                            holder = string.Join(", ", burden.Select(x => x.t.Employee!.Name));
                        }
                        // Null division, grade or department titles stay null in the row rather
                        // than becoming empty text.
                        rows.Add(new { Division = p.Division?.Title, p.Title, p.PositionNo, Grade = p.Grade?.Title,
                            Department = p.Department?.Title, Holder = holder });
                    }

                    // The title carries the as-at date, and rows are grouped by Division.
                    return table($"Manpower Structure at {asAt:d MMMM yyyy}", [
                        new("Division", "Division", 0.5f), new("Position No.", "PositionNo", 0.3f), new("Title", "Title", 0.5f),
                        new("Grade", "Grade", 0.3f), new("Department", "Department", 0.5f), new("Holder", "Holder", 0.7f)],
                        rows, "Division");
                }

            case DevelopmentReportKind.Promotions:
                // As stored — the queue, separated from the app. A request's
                // REPORTS TO (item 74) is part of it: as routed at creation.
                filter.Fresh();
                // In period mode only requests due on or after the start of the range count; above
                // 60 such requests the deferred report is returned.
                if (await db.PromotionRequests.CountAsync(p => !period || p.DueOn >= from) > 60)
                    return Deferred.Create("Promotions",
                        "The cases are all in the serial's detail.", brand);
                {
                    // The same due-date filter feeds the table, and the trainee and reports-to
                    // names are read through navigations in the projection.
                    var rows = await db.PromotionRequests.AsNoTracking()
                        .Where(p => !period || p.DueOn >= from)
                        .Select(p => new { p.Status, p.Trainee!.Employee!.Name, p.Trainee.Employee.SerialNumber,
                            p.Kind, p.FromGrade, p.ToGrade, p.DueOn, ReportsTo = p.ReportsTo!.Name })
                        .ToListAsync();
                    // Route shows only the target grade when FromGrade is blank, otherwise "from
                    // to target". The footer's count is a separate synchronous query with the same
                    // filter, and rows are grouped by Status.
                    return table("Pending Promotions", [
                        new("Trainee", "Name", 0.5f), new("Serial", "SerialNumber", 0.3f), new("Route", "Route", 0.45f),
                        new("Type", "Type", 0.25f), new("Due", "DueOn", 0.25f), new("Status", "Status", 0.3f), new("Reports to", "ReportsTo", 0.4f)],
                        rows.Select(p => new { p.Name, p.SerialNumber,
                            Route = string.IsNullOrWhiteSpace(p.FromGrade) ? p.ToGrade : $"{p.FromGrade} to {p.ToGrade}",
                            Type = p.Kind.ToString(), p.DueOn, p.Status, p.ReportsTo }).ToList(),
                        "Status", footer: $"{db.PromotionRequests.Count(p => !period || p.DueOn >= from)} request(s)");
                }

            case DevelopmentReportKind.Redesignations:
                // As routed to the app (item 74).
                if (await db.Redesignations.CountAsync(r => !period || r.ProposedOn >= from) > 60)
                    return Deferred.Create("Redesignations",
                        "The cases are all in the serial's detail.", brand);
                {
                    // Proposals are projected with the trainee's name and serial, the old and new
                    // titles and the reports-to name.
                    var rows = await db.Redesignations.AsNoTracking()
                        .Where(r => !period || r.ProposedOn >= from)
                        .Select(r => new { r.Trainee!.Employee!.Name, r.Trainee.Employee.SerialNumber, r.ProposedOn,
                            r.Status, r.OldTitle, r.NewTitle, ReportsTo = r.ReportsTo!.Name })
                        .ToListAsync();
                    // The anonymous rows go to the builder unchanged, so their property names must
                    // match the column fields. The footer recounts with the same filter.
                    return table("Pending Redesignations", [
                        new("Trainee", "Name", 0.5f), new("Serial", "SerialNumber", 0.3f), new("From title", "OldTitle", 0.45f),
                        new("To title", "NewTitle", 0.45f), new("Proposed", "ProposedOn", 0.25f), new("Status", "Status", 0.3f), new("Reports to", "ReportsTo", 0.4f)],
                        rows, "Status", footer: $"{db.Redesignations.Count(r => !period || r.ProposedOn >= from)} proposal(s)");
                }
        }

        throw new InvalidOperationException($"Unhandled report kind {kind}.");
    }

    /// <summary>
    /// The record property names are the field names the column definitions bind to, so renaming a
    /// property needs the matching column changed too.
    /// </summary>
    internal sealed record PendingRow(string Department, string SerialNumber, string Trainee, string Type,
        string Start, string With, string Since, string Days);

    internal sealed record DelegationRow(string Plan, string Trainee, string Period, string OnDesk);

    internal sealed record TraineeRow(string Department, string Name, string Serial, string Track,
        string Current, string Target, string Supervisor, string Coach, string Plan, string Achieved);

    /// <summary>
    /// The counts are ints, printed under the Far-aligned KPI columns.
    /// </summary>
    internal sealed record KpiRow(string Serial, string Date, int InfoCases, int ActionCases,
        int SurveillanceCases, int Actions, int Decisions, int OpenActions);

    internal sealed record PositionRow(string Division, string PositionNo, string Title, string Grade, string Department,
        string ReportsTo, string Holders);

    internal sealed record CountRow(string Step, int Count);

    internal sealed record SummaryRow(string Department, string Name, int Reports, int AboveExpectation,
        int MeetsExpectation, int BelowExpectation, string Achieved, string Latest);
}
