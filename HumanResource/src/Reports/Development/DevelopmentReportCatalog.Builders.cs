/*
 * Builds the development reports. Each builder reads the database without change tracking, limited
 * to the trainees the user may see. It shapes the results into flat row records of display strings
 * and counts, sorts them, and hands them to ReportPrint.Table. Table lays the rows out under a
 * shared letterhead, title and subtitle. DateRange carries the day span and an optional
 * department; queries keep rows dated on or after From and before End, so the whole last day is
 * included. Scope is the common starting point: builders compose its query into subqueries, so the
 * visibility and department filters run in the database. Because Table needs the rows of a group
 * together, every grouped builder sorts by its group key first.
 */
using System.Collections;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

/// <summary>
/// The dates a development report runs over and the department it is narrowed to. Without a
/// period it runs from the beginning up to its one day.
/// </summary>
public sealed record DateRange(DateTime From, DateTime To, int? DepartmentId)
{
    /// <summary>The day after <see cref="To"/>, so a row stamped at any time on the last day is in.</summary>
    public DateTime End => To.AddDays(1);

    /// <summary>The filter's period where the report uses one; otherwise up to its "due by" day, or up to the "as at" day.</summary>
    public static DateRange For(DevelopmentReportFilter filter, bool period, DateTime asAt, bool dueBy) =>
        new(period ? filter.From.Date : DateTime.MinValue, period || dueBy ? filter.To.Date : asAt.Date, filter.DepartmentId);

    /// <summary>The subtitle's parts for a period: its two days, and what it covers when that is named.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Parts(DateTime from, DateTime to, string? covers)
    {
        // The "dd-MMM-yyyy" format gives the day, the abbreviated month name in the current
        // culture, and the four-digit year.
        yield return new("From", from.ToString("dd-MMM-yyyy"));
        yield return new("To", to.ToString("dd-MMM-yyyy"));
        // The "For" part appears only when covers has non-blank text, and it is printed trimmed.
        if (!string.IsNullOrWhiteSpace(covers)) yield return new("For", covers.Trim());
    }
}

/// <summary>The development reports' common print: the letterhead, the title and the dates, over a table.</summary>
public sealed record ReportPrint(string Title, ReportBrand Brand, string Subtitle)
{
    /// <summary>
    /// Each part becomes "Key: Value", and the parts are joined with three spaces, as in "From:
    /// &lt;day&gt;   To: &lt;day&gt;". An empty sequence gives an empty subtitle.
    /// </summary>
    public static ReportPrint Branded(string title, ReportBrand brand, IEnumerable<KeyValuePair<string, string>> subtitle) =>
        new(title, brand, string.Join("   ", subtitle.Select(p => p.Key + ": " + p.Value)));

    /// <summary>The report with its table; rows of one group must come together.</summary>
    public XtraReport Table(IReadOnlyList<ReportColumn> columns, IList rows, string? groupField = null, bool landscape = false,
        string? footer = null, string? heading = null) =>
        DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options
        {
            Organisation = Brand.Organisation,
            Tagline = Brand.AddressAndContact,
            BrandColor = Brand.BrandColor,
            BandPicturePath = Brand.BandPicturePath,
            Title = Title,
            Subtitle = Subtitle,
            Columns = columns,
            Rows = rows,
            GroupField = groupField,
            Landscape = landscape,
            Footer = footer,
            TableHeading = heading,
        });
}

public static partial class DevelopmentReportCatalog
{
  /// <summary>
  /// Replaces a missing department name. Because it is an ordinary string, trainees with no
  /// department sort and group together under it.
  /// </summary>
  private const string NoDepartment = "(no department)";

  /// <summary>
  /// The row records hold ready-formatted values. Column lists bind to them through nameof, so
  /// renaming a property moves the binding with it instead of leaving a column pointing at nothing.
  /// </summary>
  public sealed record class ProgressRow (string Department, string Report, string Trainee, string Plan, int No,
    string Due, string Received, string Completed, string Rating, string Achieved, string BeStage);

  /// <summary>
  /// DaysOverdue stays an int so that it sorts numerically; 0 means the report is not yet overdue.
  /// </summary>
  public sealed record class OutstandingRow (string Supervisor, string Report, string Trainee, int No,
    string Due, string Sent, string Received, int DaysOverdue);

  /// <summary>
  /// AE, ME and BE are the numbers of reports with each rating. Achieved and LastRating are already
  /// text.
  /// </summary>
  public sealed record class SummaryRow (string Department, string Trainee, int Reports, int AE, int ME, int BE,
    string Achieved, string LastRating);

  public sealed record class MeetingRow (string Meeting, string Date, string Trainee, string Category, string Held,
    string Agenda, string Assessment);

  public sealed record class ActionRow (string Meeting, string No, string Trainee, string Type, string Description,
    string AssignedTo, string Due, string Status, string Closed);

  /// <summary>
  /// Information, Action and Surveillance count cases by BE stage. Actions and Decisions count
  /// committee items by kind, and Open counts the actions not yet closed.
  /// </summary>
  public sealed record class KpiRow (string Meeting, string Date, int Information, int Action, int Surveillance,
    int Actions, int Decisions, int Open);

  /// <summary>
  /// Serves both promotions and redesignations. Type, Detail and Reference carry different things
  /// for each kind, and MovementRows changes the column headings to match.
  /// </summary>
  public sealed record class MovementRow (string Status, string No, string Trainee, string Type, string Date,
    string Position, string Detail, string Reference);

  /// <summary>
  /// Delegation is the group label (the serial number and the two names); Dates is the span as
  /// text.
  /// </summary>
  public sealed record class DelegationRow (string Delegation, string Trainee, string Department, string Dates);

  /// <summary>A table line of a development document, its cells in column order.</summary>
  public sealed record class LineRow (string A, string B, string C, string D, string E, string F);

  public sealed record class QualificationRow (string Trainee, string Title, string Type, string Institute,
    string Status, string Completed);

  /// <summary>The trainees the user may see, narrowed to a department when one is given.</summary>
  private static IQueryable<Trainee> Scope (HumanResourceDbContext db, HashSet<int>? visible, int? departmentId = null)
  {
    // Returns a query that is not yet run, so callers can nest it as a subquery or add filters.
    var trainees = TraineeScope.Filter (db.Trainees.AsNoTracking (), visible, t => t.Id);
    // With a department given, only trainees whose employee has that DepartmentId remain; trainees
    // whose employee has no department drop out.
    return departmentId is null ? trainees : trainees.Where (t => t.Employee!.DepartmentId == departmentId);
  }

  /// <summary>The plan in force for each trainee - the open one started last - as its serial and how far it has got.</summary>
  private static async Task<Dictionary<int, (string Plan, string Achieved)>> OpenPlans (HumanResourceDbContext db, IQueryable<int> trainees)
  {
    // The trainees query becomes a subquery here, so only active plans of in-scope trainees are
    // loaded.
    var plans = await db.DevelopmentPlans.AsNoTracking ().Include (p => p.Milestones)
      .Where (p => p.IsActive && trainees.Contains (p.TraineeId)).ToListAsync ();
    return plans.GroupBy (p => p.TraineeId).ToDictionary (g => g.Key, g =>
    {
      // A plan with a null StartDate sorts after every dated plan in descending order, so it is
      // chosen only when the trainee has no dated active plan. Equal dates fall back to the higher
      // Id.
      var plan = g.OrderByDescending (p => p.StartDate).ThenByDescending (p => p.Id).First ();
      // For example, 3 achieved against a target of 8 gives "37.5%", and 2 of 3 gives "66.7%". A
      // target of 0 or less gives an empty string instead of a division by zero.
      return (plan.SerialNumber, plan.TargetTotal > 0 ? $"{100m * plan.AchievedTotal / plan.TargetTotal:0.#}%" : string.Empty);
    });
  }

  /// <summary>
  /// Loads the whole Employees table regardless of scope, so supervisor and coach names resolve
  /// even for people outside the visible trainees.
  /// </summary>
  private static async Task<Dictionary<int, string>> EmployeeNames (HumanResourceDbContext db) =>
    await db.Employees.AsNoTracking ().ToDictionaryAsync (e => e.Id, e => e.Name);

  /// <summary>
  /// A null id, or an id not in the dictionary, gives an empty string instead of an exception.
  /// </summary>
  private static string NameOf (Dictionary<int, string> names, int? id) =>
    id is int i && names.TryGetValue (i, out var name) ? name : string.Empty;

  private static async Task<List<TraineeRow>> Trainees (HumanResourceDbContext db, HashSet<int>? visible)
  {
    // Only active trainees are included, and this report is never narrowed to a department.
    var scope = Scope (db, visible).Where (t => t.IsActive);
    // Plans are read with the scope as a subquery of ids; the scope query itself runs separately
    // below.
    var plans = await OpenPlans (db, scope.Select (t => t.Id));
    var names = await EmployeeNames (db);
    // Missing track or positions become empty strings inside the projection. Positions print as
    // "PositionNo - Title".
    var trainees = await scope.Select (t => new
    {
      t.Id, t.SupervisorId, t.CoachId, t.Employee!.Name, t.Employee.SerialNumber,
      Department = t.Employee.Department == null ? NoDepartment : t.Employee.Department.Name,
      Track = t.Track == null ? "" : t.Track.Name,
      Current = t.CurrentPosition == null ? "" : t.CurrentPosition.PositionNo + " - " + t.CurrentPosition.Title,
      Target = t.TargetPosition == null ? "" : t.TargetPosition.PositionNo + " - " + t.TargetPosition.Title
    }).ToListAsync ();
    // GetValueOrDefault on a trainee with no open plan gives a default tuple whose strings are
    // null, hence the ?? fallbacks. Sorting by department first keeps each department group
    // together.
    return trainees
      .Select (t => new TraineeRow (t.Department, t.Name, t.SerialNumber, t.Track, t.Current, t.Target,
        NameOf (names, t.SupervisorId), NameOf (names, t.CoachId),
        plans.GetValueOrDefault (t.Id).Plan ?? string.Empty, plans.GetValueOrDefault (t.Id).Achieved ?? string.Empty))
      .OrderBy (r => r.Department).ThenBy (r => r.Trainee).ToList ();
  }

  /// <summary>
  /// Groups by department, and the footer counts every trainee row printed.
  /// </summary>
  private static XtraReport TraineesOnDevelopment (List<TraineeRow> rows, ReportPrint header) =>
    header.Table ([
      new (nameof (TraineeRow.Trainee), "Trainee", 2.2f),
      new (nameof (TraineeRow.EmployeeNo), "Employee", 0.9f),
      new (nameof (TraineeRow.Track), "Track", 1f),
      new (nameof (TraineeRow.CurrentPosition), "Current position", 2.2f),
      new (nameof (TraineeRow.TargetPosition), "Target position", 2.2f),
      new (nameof (TraineeRow.Supervisor), "Supervisor", 1.6f),
      new (nameof (TraineeRow.Coach), "Coach", 1.5f),
      new (nameof (TraineeRow.Plan), "Plan", 0.9f),
      new (nameof (TraineeRow.Achieved), "Achieved", 0.8f, Right: true)
    ], rows, nameof (TraineeRow.Department), landscape: true, footer: $"{rows.Count} trainee(s) on development");

  private static async Task<XtraReport> PositionReporting (HumanResourceDbContext db, HashSet<int>? visible, ReportPrint header)
  {
    // Lists, for each position, the names of the active in-scope trainees holding it, sorted and
    // comma-separated, for example "A, B" for two holders.
    var holders = (await Scope (db, visible).Where (t => t.IsActive && t.CurrentPositionId != null)
        .Select (t => new { t.CurrentPositionId, t.Employee!.Name }).ToListAsync ())
      .GroupBy (h => h.CurrentPositionId!.Value).ToDictionary (g => g.Key, g => string.Join (", ", g.Select (h => h.Name).Order ()));
    // Positions are not narrowed by scope. Every active position is listed, and Held by stays
    // empty where no visible trainee holds it. A position without a division groups under "(no
    // division)".
    var rows = (await db.Positions.AsNoTracking ().Where (p => p.IsActive)
        .Select (p => new
        {
          p.Id, p.PositionNo, p.Title,
          Division = p.Division == null ? "(no division)" : p.Division.Name,
          Grade = p.JobGrade == null ? "" : p.JobGrade.Name,
          Department = p.Department == null ? "" : p.Department.Name,
          ReportsTo = p.ReportsTo == null ? "" : p.ReportsTo.PositionNo + " - " + p.ReportsTo.Title
        }).ToListAsync ())
      .Select (p => new PositionRow (p.Division, p.PositionNo, p.Title, p.Grade, p.Department, p.ReportsTo, holders.GetValueOrDefault (p.Id, "")))
      .OrderBy (r => r.Division).ThenBy (r => r.PositionNo).ToList ();
    // Groups by division; the sort above by division and then position number keeps each group
    // together.
    return header.Table ([
      new (nameof (PositionRow.PositionNo), "Position No", 1f),
      new (nameof (PositionRow.Title), "Title", 2.4f),
      new (nameof (PositionRow.Grade), "Grade", 0.8f),
      new (nameof (PositionRow.Department), "Department", 1.6f),
      new (nameof (PositionRow.ReportsTo), "Reports to", 2.4f),
      new (nameof (PositionRow.Holder), "Held by", 2f)
    ], rows, nameof (PositionRow.Division), landscape: true, footer: $"{rows.Count} position(s)");
  }

  /// <summary>
  /// The plans of the trainees in scope that wait on approval - open, started by the day, not yet
  /// approved, with the step reached and the days since - and the plans closed in the period, as
  /// step "Confirmed".
  /// </summary>
  private static async Task<List<PendingRow>> Pending (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates)
  {
    // The trainees here include inactive ones, narrowed to the department when one is given.
    var trainees = Scope (db, visible, dates.DepartmentId).Select (t => t.Id);
    // Keeps two kinds of plan. The first is open plans that are not approved and that either have
    // no start date or started before the day after To. The second is closed plans whose ClosedOn
    // falls from From through To. LastStep is the latest approval step date, or null when the plan
    // has no approval rows.
    var plans = await db.DevelopmentPlans.AsNoTracking ()
      .Where (p => trainees.Contains (p.TraineeId)
        && ((p.IsActive && p.ApprovalStep != PlanApprovalStep.Approved && (p.StartDate == null || p.StartDate < dates.End))
          || (!p.IsActive && p.ClosedOn >= dates.From && p.ClosedOn < dates.End)))
      .Select (p => new
      {
        p.Id, p.SerialNumber, p.PlanType, p.StartDate, p.ApprovalStep, p.IsActive, p.ClosedOn,
        Trainee = p.Trainee!.Employee!.Name,
        Department = p.Trainee.Employee.Department == null ? NoDepartment : p.Trainee.Employee.Department.Name,
        LastStep = db.PlanApprovals.Where (s => s.DevelopmentPlanId == p.Id).Max (s => s.StepDate)
      }).ToListAsync ();
    // Builds each row in memory from the loaded plans, then sorts by department, trainee and plan
    // so that the department groups stay together.
    return plans.Select (p =>
      {
        // For an open plan, "since" is its latest approval step, or its start date when it has
        // none. For a closed plan, it is the day it closed.
        var since = p.IsActive ? p.LastStep ?? p.StartDate : p.ClosedOn;
        // Days counts whole days from since to To, for open plans only. For example, a last step
        // on the 10th, whatever the hour, with To on the 31st gives 21. An open plan with no step
        // maps to "Not submitted".
        return new PendingRow (p.Department, p.SerialNumber, p.Trainee, Label (p.PlanType), Day (p.StartDate),
          p.IsActive ? p.ApprovalStep?.Text () ?? "Not submitted" : "Confirmed", Day (since),
          p.IsActive && since is DateTime d ? ((int)(dates.To - d.Date).TotalDays).ToString () : string.Empty);
      })
      .OrderBy (r => r.Department).ThenBy (r => r.Trainee).ThenBy (r => r.Plan).ToList ();
  }

  private static XtraReport PlansAwaitingApproval (List<PendingRow> rows, DateRange dates, ReportPrint header)
  {
    // Leaves out the plans closed in the period, so only plans still waiting are printed.
    var waiting = rows.Where (r => r.Step != "Confirmed").ToList ();
    return header.Table ([
      new (nameof (PendingRow.Plan), "Plan", 0.9f),
      new (nameof (PendingRow.Trainee), "Trainee", 2.2f),
      new (nameof (PendingRow.Type), "Type", 1.3f),
      new (nameof (PendingRow.Start), "Start", 1f),
      new (nameof (PendingRow.Step), "Step reached", 3f),
      new (nameof (PendingRow.Since), "Since", 1f),
      new (nameof (PendingRow.Days), "Days", 0.6f, Right: true)
    ], waiting, nameof (PendingRow.Department), landscape: true,
      footer: $"{waiting.Count} plan(s) awaiting approval on {dates.To.ToString (D)}");
  }

  /// <summary>Every step a plan can wait at, in order, with the open plans standing at it - none included.</summary>
  private static XtraReport PlanApprovalSummary (List<PendingRow> rows, ReportPrint header)
  {
    // Lists "Not submitted" and then every approval step except Approved, in enum order. A step
    // with no plans still gets a row.
    var steps = new[] { "Not submitted" }.Concat (Enum.GetValues<PlanApprovalStep> ()
      .Where (s => s != PlanApprovalStep.Approved).Select (s => s.Text ()));
    // Counts by comparing step text, so it depends on Pending using the same Text() labels. Rows
    // labelled "Confirmed" match none of these steps.
    var counts = steps.Select (s => new CountRow (s, rows.Count (r => r.Step == s))).ToList ();
    return header.Table ([
      new (nameof (CountRow.Step), "Approval step", 4f),
      new (nameof (CountRow.Plans), "Open plans", 1f, Right: true)
    ], counts, footer: $"{counts.Sum (c => c.Plans)} open plan(s) awaiting approval");
  }

  /// <summary>
  /// Prints the rows it is given. The Since column is headed "Confirmed" here, because Pending puts
  /// ClosedOn there for closed plans.
  /// </summary>
  private static XtraReport ConfirmedInPeriod (List<PendingRow> rows, ReportPrint header) =>
    header.Table ([
      new (nameof (PendingRow.Plan), "Plan", 0.9f),
      new (nameof (PendingRow.Trainee), "Trainee", 2.4f),
      new (nameof (PendingRow.Type), "Type", 1.3f),
      new (nameof (PendingRow.Start), "Started", 1f),
      new (nameof (PendingRow.Since), "Confirmed", 1f)
    ], rows, nameof (PendingRow.Department), footer: $"{rows.Count} trainee(s) confirmed");

  private static async Task<XtraReport> ProgressReports (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates, ReportPrint header)
  {
    var trainees = Scope (db, visible, dates.DepartmentId).Select (t => t.Id);
    // Selects reports by due date within the range, for in-scope trainees whether active or not.
    // The achieved percentage is shown only when the report is rated, and a BE stage of None
    // prints blank.
    var rows = (await db.ProgressReports.AsNoTracking ()
        .Where (r => trainees.Contains (r.TraineeId) && r.DueDate >= dates.From && r.DueDate < dates.End)
        .Select (r => new
        {
          r.SerialNumber, r.ReportNo, r.DueDate, r.ReceivedOn, r.CompletedOn, r.Rating, r.AchievedPercent, r.BeStage,
          Trainee = r.Trainee!.Employee!.Name, Plan = r.DevelopmentPlan!.SerialNumber,
          Department = r.Trainee.Employee.Department == null ? NoDepartment : r.Trainee.Employee.Department.Name
        }).ToListAsync ())
      .Select (r => new ProgressRow (r.Department, r.SerialNumber, r.Trainee, r.Plan, r.ReportNo, Day (r.DueDate),
        Day (r.ReceivedOn), Day (r.CompletedOn), r.Rating.Short (), r.Rating == Rating.NotRated ? "" : $"{r.AchievedPercent:0.##}",
        r.BeStage == BeStage.None ? "" : Label (r.BeStage)))
      .OrderBy (r => r.Department).ThenBy (r => r.Trainee).ThenBy (r => r.No).ToList ();
    // The footer tallies depend on Rating.Short() returning "AE", "ME" and "BE", and an empty
    // string for unrated reports.
    return header.Table ([
      new (nameof (ProgressRow.Report), "Report", 0.9f),
      new (nameof (ProgressRow.Trainee), "Trainee", 2.2f),
      new (nameof (ProgressRow.Plan), "Plan", 0.8f),
      new (nameof (ProgressRow.No), "No", 0.4f, Right: true),
      new (nameof (ProgressRow.Due), "Due", 1f),
      new (nameof (ProgressRow.Received), "Received", 1f),
      new (nameof (ProgressRow.Completed), "Completed", 1f),
      new (nameof (ProgressRow.Rating), "Rating", 0.6f),
      new (nameof (ProgressRow.Achieved), "Achieved %", 0.8f, Right: true),
      new (nameof (ProgressRow.BeStage), "BE stage", 1f)
    ], rows, nameof (ProgressRow.Department), landscape: true,
      footer: $"{rows.Count} report(s): {rows.Count (r => r.Rating == "AE")} AE, {rows.Count (r => r.Rating == "ME")} ME, "
        + $"{rows.Count (r => r.Rating == "BE")} BE, {rows.Count (r => r.Rating == "")} not rated");
  }

  /// <summary>The reports due by the day and not completed, by supervisor, most overdue first.</summary>
  private static async Task<XtraReport> OutstandingProgressReports (HumanResourceDbContext db, HashSet<int>? visible,
    int? departmentId, string? brandingText, DateTime asAt, ReportPrint header)
  {
    // DaysOverdue is the negated DaysLeft clamped at zero: a DaysLeft of -5 gives 5, and a
    // DaysLeft of 3 gives 0. An empty supervisor is named "(no supervisor)" before sorting, so
    // those rows group together.
    var rows = (await ProgressReminders.LoadAsync (db, visible, asAt.Date, 0, departmentId))
      .Select (r => new OutstandingRow (r.Supervisor.Length == 0 ? "(no supervisor)" : r.Supervisor, r.Serial, r.Trainee,
        r.ReportNo, Day (r.DueDate), Day (r.SentOn), Day (r.ReceivedOn), Math.Max (0, -r.DaysLeft)))
      .OrderBy (r => r.Supervisor).ThenByDescending (r => r.DaysOverdue).ThenBy (r => r.Report).ToList ();
    return header.Table ([
      new (nameof (OutstandingRow.Report), "Report", 0.9f),
      new (nameof (OutstandingRow.Trainee), "Trainee", 2.4f),
      new (nameof (OutstandingRow.No), "No", 0.4f, Right: true),
      new (nameof (OutstandingRow.Due), "Due", 1f),
      new (nameof (OutstandingRow.Sent), "Sent", 1f),
      new (nameof (OutstandingRow.Received), "Received", 1f),
      new (nameof (OutstandingRow.DaysOverdue), "Days overdue", 0.9f, Right: true)
    ], rows, nameof (OutstandingRow.Supervisor), heading: brandingText,
      footer: $"{rows.Count} report(s) outstanding, {rows.Count (r => r.DaysOverdue > 0)} overdue");
  }

  /// <summary>
  /// Only active trainees are included. Those with no reports in the period still get a row with
  /// zero counts.
  /// </summary>
  private static async Task<XtraReport> ProgressByTrainee (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates, ReportPrint header)
  {
    var scope = Scope (db, visible, dates.DepartmentId).Where (t => t.IsActive);
    var ids = scope.Select (t => t.Id);
    // Loads the period's reports in one query and splits them per trainee in memory below.
    var reports = await db.ProgressReports.AsNoTracking ()
      .Where (r => ids.Contains (r.TraineeId) && r.DueDate >= dates.From && r.DueDate < dates.End)
      .Select (r => new { r.TraineeId, r.Rating, r.ReceivedOn, r.Id }).ToListAsync ();
    var plans = await OpenPlans (db, ids);
    var rows = (await scope.Select (t => new
        {
          t.Id, t.Employee!.Name,
          Department = t.Employee.Department == null ? NoDepartment : t.Employee.Department.Name
        }).ToListAsync ())
      .Select (t =>
      {
        // Scans all loaded reports once for each trainee.
        var mine = reports.Where (r => r.TraineeId == t.Id).ToList ();
        // The latest rating comes from the rated report with the latest ReceivedOn, with ties
        // broken by Id. A rated report with no ReceivedOn sorts first, so it counts as the
        // earliest.
        var rated = mine.Where (r => r.Rating != Rating.NotRated).OrderBy (r => r.ReceivedOn).ThenBy (r => r.Id).LastOrDefault ();
        return new SummaryRow (t.Department, t.Name, mine.Count, mine.Count (r => r.Rating == Rating.AboveExpectation),
          mine.Count (r => r.Rating == Rating.MeetsExpectation), mine.Count (r => r.Rating == Rating.BelowExpectation),
          plans.GetValueOrDefault (t.Id).Achieved ?? string.Empty, rated?.Rating.Short () ?? string.Empty);
      })
      .OrderBy (r => r.Department).ThenBy (r => r.Trainee).ToList ();
    return header.Table ([
      new (nameof (SummaryRow.Trainee), "Trainee", 2.6f),
      new (nameof (SummaryRow.Reports), "Reports", 0.8f, Right: true),
      new (nameof (SummaryRow.AE), "AE", 0.5f, Right: true),
      new (nameof (SummaryRow.ME), "ME", 0.5f, Right: true),
      new (nameof (SummaryRow.BE), "BE", 0.5f, Right: true),
      new (nameof (SummaryRow.Achieved), "Plan achieved", 1f, Right: true),
      new (nameof (SummaryRow.LastRating), "Latest", 0.7f)
    ], rows, nameof (SummaryRow.Department));
  }

  /// <summary>
  /// Meetings are listed by date and serial number, with no grouping.
  /// </summary>
  private static async Task<XtraReport> ReviewMeetings (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates, ReportPrint header)
  {
    var trainees = Scope (db, visible, dates.DepartmentId).Select (t => t.Id);
    // Selects meetings by meeting date within the range, for in-scope trainees whether active or
    // not. A missing agenda or assessment prints blank.
    var rows = (await db.ReviewMeetings.AsNoTracking ()
        .Where (m => trainees.Contains (m.TraineeId) && m.MeetingDate >= dates.From && m.MeetingDate < dates.End)
        .Select (m => new
        {
          m.SerialNumber, m.MeetingDate, m.Held, m.Agenda, m.CoachAssessment, Trainee = m.Trainee!.Employee!.Name,
          Category = m.Category == null ? "" : m.Category.Name
        }).ToListAsync ())
      .OrderBy (m => m.MeetingDate).ThenBy (m => m.SerialNumber)
      .Select (m => new MeetingRow (m.SerialNumber, Day (m.MeetingDate), m.Trainee, m.Category, m.Held ? "Yes" : "No",
        m.Agenda ?? "", m.CoachAssessment ?? ""))
      .ToList ();
    return header.Table ([
      new (nameof (MeetingRow.Meeting), "Meeting", 0.9f),
      new (nameof (MeetingRow.Date), "Date", 1f),
      new (nameof (MeetingRow.Trainee), "Trainee", 1.8f),
      new (nameof (MeetingRow.Category), "Category", 1.2f),
      new (nameof (MeetingRow.Held), "Held", 0.5f),
      new (nameof (MeetingRow.Agenda), "Agenda", 3f),
      new (nameof (MeetingRow.Assessment), "Assessment", 3f)
    ], rows, landscape: true, footer: $"{rows.Count} meeting(s), {rows.Count (r => r.Held == "Yes")} held");
  }

  /// <summary>
  /// Committee items are selected by their meeting's date, not by their own due date.
  /// </summary>
  private static async Task<XtraReport> CommitteeActions (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates, ReportPrint header)
  {
    var trainees = Scope (db, visible, dates.DepartmentId).Select (t => t.Id);
    // The group label joins the meeting serial and its day. Sorting by meeting date and then
    // serial keeps each meeting's items together.
    var rows = (await db.CommitteeActions.AsNoTracking ()
        .Where (a => trainees.Contains (a.TraineeId)
          && a.CommitteeMeeting!.MeetingDate >= dates.From && a.CommitteeMeeting.MeetingDate < dates.End)
        .Select (a => new
        {
          Meeting = a.CommitteeMeeting!.SerialNumber, a.CommitteeMeeting.MeetingDate, a.SerialNumber, a.Kind, a.Description,
          a.DueDate, a.IsClosed, Trainee = a.Trainee!.Employee!.Name,
          AssignedTo = a.AssignedTo == null ? "" : a.AssignedTo.Name,
          Status = a.Status == null ? "" : a.Status.Name
        }).ToListAsync ())
      .OrderBy (a => a.MeetingDate).ThenBy (a => a.Meeting).ThenBy (a => a.SerialNumber)
      .Select (a => new ActionRow ($"{a.Meeting} - {Day (a.MeetingDate)}", a.SerialNumber, a.Trainee, Label (a.Kind),
        a.Description, a.AssignedTo, Day (a.DueDate), a.Status, a.IsClosed ? "Yes" : "No"))
      .ToList ();
    // Counts as still open only the items of the Action kind whose Closed text is "No"; decisions
    // are never counted.
    return header.Table ([
      new (nameof (ActionRow.No), "No", 0.8f),
      new (nameof (ActionRow.Trainee), "Trainee", 1.8f),
      new (nameof (ActionRow.Type), "Type", 0.8f),
      new (nameof (ActionRow.Description), "Description", 4f),
      new (nameof (ActionRow.AssignedTo), "Assigned to", 1.5f),
      new (nameof (ActionRow.Due), "Due", 1f),
      new (nameof (ActionRow.Status), "Status", 1f),
      new (nameof (ActionRow.Closed), "Closed", 0.6f)
    ], rows, nameof (ActionRow.Meeting), landscape: true,
      footer: $"{rows.Count} item(s), {rows.Count (r => r.Closed == "No" && r.Type == Label (CommitteeItemKind.Action))} action(s) still open");
  }

  /// <summary>Per meeting in the period: its cases by BE stage, its actions and decisions, and the actions still open.</summary>
  private static async Task<XtraReport> BeCaseKpis (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates, ReportPrint header)
  {
    // Turns the trainee ids into a list, because the list is used both inside the actions query
    // and in memory against each meeting's cases.
    var trainees = await Scope (db, visible, dates.DepartmentId).Select (t => t.Id).ToListAsync ();
    // Meetings are not narrowed by scope. A meeting with no in-scope cases or actions still
    // prints, with zeros.
    var meetings = await db.CommitteeMeetings.AsNoTracking ().Include (m => m.Cases)
      .Where (m => m.MeetingDate >= dates.From && m.MeetingDate < dates.End).ToListAsync ();
    var meetingIds = meetings.Select (m => m.Id).ToList ();
    // Loads all actions of the period's meetings for in-scope trainees in one query, instead of
    // one query per meeting.
    var actions = await db.CommitteeActions.AsNoTracking ()
      .Where (a => meetingIds.Contains (a.CommitteeMeetingId) && trainees.Contains (a.TraineeId))
      .Select (a => new { a.CommitteeMeetingId, a.Kind, a.IsClosed }).ToListAsync ();
    // Meetings are ordered by date and then serial number. Cases and actions are filtered in
    // memory for each meeting.
    var rows = meetings.OrderBy (m => m.MeetingDate).ThenBy (m => m.SerialNumber).Select (m =>
      {
        var cases = m.Cases.Where (c => trainees.Contains (c.TraineeId)).ToList ();
        var items = actions.Where (a => a.CommitteeMeetingId == m.Id).ToList ();
        return new KpiRow (m.SerialNumber, Day (m.MeetingDate), cases.Count (c => c.Stage == BeStage.Information),
          cases.Count (c => c.Stage == BeStage.Action), cases.Count (c => c.Stage == BeStage.Surveillance),
          items.Count (a => a.Kind == CommitteeItemKind.Action), items.Count (a => a.Kind == CommitteeItemKind.Decision),
          items.Count (a => a.Kind == CommitteeItemKind.Action && !a.IsClosed));
      }).ToList ();
    return header.Table ([
      new (nameof (KpiRow.Meeting), "Meeting", 1f),
      new (nameof (KpiRow.Date), "Date", 1f),
      new (nameof (KpiRow.Information), "Information", 0.9f, Right: true),
      new (nameof (KpiRow.Action), "Action", 0.9f, Right: true),
      new (nameof (KpiRow.Surveillance), "Surveillance", 0.9f, Right: true),
      new (nameof (KpiRow.Actions), "Actions", 0.9f, Right: true),
      new (nameof (KpiRow.Decisions), "Decisions", 0.9f, Right: true),
      new (nameof (KpiRow.Open), "Still open", 0.9f, Right: true)
    ], rows, footer: $"{rows.Count} meeting(s): {rows.Sum (r => r.Information)} information, {rows.Sum (r => r.Action)} action and "
      + $"{rows.Sum (r => r.Surveillance)} surveillance case(s); {rows.Sum (r => r.Open)} action(s) open");
  }

  /// <summary>Promotions by their status date, or redesignations by the day they take effect, in the period, by status.</summary>
  private static async Task<XtraReport> MovementRows (HumanResourceDbContext db, DevelopmentReportKind kind, HashSet<int>? visible,
    DateRange dates, ReportPrint header)
  {
    // Both branches filter to in-scope trainees, narrowed to the department when one is given.
    var trainees = Scope (db, visible, dates.DepartmentId).Select (t => t.Id);
    List<MovementRow> rows;
    // Promotions are chosen by status date and redesignations by effective date. Both are sorted
    // by status first, so each status group stays together under its label.
    if (kind == DevelopmentReportKind.Promotions)
      rows = (await db.Promotions.AsNoTracking ()
          .Where (p => trainees.Contains (p.TraineeId) && p.StatusDate >= dates.From && p.StatusDate < dates.End)
          .Select (p => new
          {
            p.Status, p.SerialNumber, p.Kind, p.StatusDate, Trainee = p.Trainee!.Employee!.Name,
            Position = p.ProposedPosition == null ? "" : p.ProposedPosition.PositionNo + " - " + p.ProposedPosition.Title,
            Grade = p.ProposedGrade == null ? "" : p.ProposedGrade.Name,
            Plan = p.DevelopmentPlan == null ? "" : p.DevelopmentPlan.SerialNumber
          }).ToListAsync ())
        .OrderBy (p => p.Status).ThenBy (p => p.StatusDate).ThenBy (p => p.SerialNumber)
        .Select (p => new MovementRow (Label (p.Status), p.SerialNumber, p.Trainee, Label (p.Kind), Day (p.StatusDate),
          p.Position, p.Grade, p.Plan))
        .ToList ();
    else
      rows = (await db.Redesignations.AsNoTracking ()
          .Where (r => trainees.Contains (r.TraineeId) && r.EffectiveDate >= dates.From && r.EffectiveDate < dates.End)
          .Select (r => new
          {
            r.Status, r.SerialNumber, r.EffectiveDate, r.PreviousValues, r.MemoRef, r.Applied, Trainee = r.Trainee!.Employee!.Name,
            Position = r.NewCurrentPosition == null ? "" : r.NewCurrentPosition.PositionNo + " - " + r.NewCurrentPosition.Title
          }).ToListAsync ())
        .OrderBy (r => r.Status).ThenBy (r => r.EffectiveDate).ThenBy (r => r.SerialNumber)
        .Select (r => new MovementRow (Label (r.Status), r.SerialNumber, r.Trainee, r.Applied ? "Applied" : "Not applied",
          Day (r.EffectiveDate), r.Position, r.PreviousValues ?? "", r.MemoRef ?? ""))
        .ToList ();
    // Switches the column headings and the Detail width so the same MovementRow columns read
    // correctly for each kind.
    var promotions = kind == DevelopmentReportKind.Promotions;
    return header.Table ([
      new (nameof (MovementRow.No), "No", 0.9f),
      new (nameof (MovementRow.Trainee), "Trainee", 1.8f),
      new (nameof (MovementRow.Type), promotions ? "Type" : "On the trainee", 1f),
      new (nameof (MovementRow.Date), promotions ? "Status date" : "Effective", 1f),
      new (nameof (MovementRow.Position), promotions ? "Proposed position" : "New position", 2.4f),
      new (nameof (MovementRow.Detail), promotions ? "Grade" : "Before", promotions ? 0.9f : 3f),
      new (nameof (MovementRow.Reference), promotions ? "Plan" : "Memo", 0.9f)
    ], rows, nameof (MovementRow.Status), landscape: true, footer: $"{rows.Count} {(promotions ? "promotion" : "redesignation")}(s)");
  }

  /// <summary>The delegations running at any time in the period, one line per trainee handed over.</summary>
  private static async Task<XtraReport> Delegations (HumanResourceDbContext db, HashSet<int>? visible, DateRange dates, ReportPrint header)
  {
    // Turns the trainee ids into a list because they are used in memory to filter delegation
    // lines.
    var trainees = await Scope (db, visible, dates.DepartmentId).Select (t => t.Id).ToListAsync ();
    // Keeps any delegation that overlaps the period: it starts before the day after To and ends on
    // or after From, and a missing end counts as open. For example, one running from the 25th into
    // the next month overlaps a period from the 1st to the 31st.
    var delegations = await db.Delegations.AsNoTracking ()
      .Include (d => d.FromEmployee).Include (d => d.ToEmployee)
      .Include (d => d.Lines).ThenInclude (l => l.Trainee!).ThenInclude (t => t.Employee!).ThenInclude (e => e.Department)
      .Where (d => (d.DateFrom == null || d.DateFrom < dates.End) && (d.DateTo == null || d.DateTo >= dates.From))
      .ToListAsync ();
    // Only in-scope trainees' lines become rows, so a delegation with none of them prints nothing.
    // Null start dates sort first.
    var rows = delegations.OrderBy (d => d.DateFrom).ThenBy (d => d.SerialNumber)
      .SelectMany (d => d.Lines.Where (l => trainees.Contains (l.TraineeId)).Select (l => new DelegationRow (
        $"{d.SerialNumber}: {d.FromEmployee?.Name} to {d.ToEmployee?.Name}", l.Trainee?.Employee?.Name ?? "",
        l.Trainee?.Employee?.Department?.Name ?? NoDepartment, $"{Day (d.DateFrom)} - {Day (d.DateTo)}")))
      .ToList ();
    // The footer counts distinct delegation labels among the printed rows, so only delegations
    // with a visible trainee are counted.
    return header.Table ([
      new (nameof (DelegationRow.Trainee), "Trainee", 3f),
      new (nameof (DelegationRow.Department), "Department", 2f),
      new (nameof (DelegationRow.Dates), "Dates", 2f)
    ], rows, nameof (DelegationRow.Delegation), footer: $"{rows.Select (r => r.Delegation).Distinct ().Count ()} delegation(s), {rows.Count} trainee(s) handed over");
  }

  /// <summary>
  /// Lists qualifications of every in-scope trainee, active or not, with no date or department
  /// filter.
  /// </summary>
  private static async Task<XtraReport> Qualifications (HumanResourceDbContext db, HashSet<int>? visible, ReportPrint header)
  {
    var trainees = Scope (db, visible).Select (t => t.Id);
    // Sorts by trainee name and then end date, so each trainee's qualifications stay together
    // under the trainee group.
    var rows = (await db.Qualifications.AsNoTracking ()
        .Where (q => trainees.Contains (q.TraineeId))
        .Select (q => new
        {
          q.Title, q.Institute, q.Status, q.EndDate, Trainee = q.Trainee!.Employee!.Name,
          Type = q.QualificationType == null ? "" : q.QualificationType.Name
        }).ToListAsync ())
      .OrderBy (q => q.Trainee).ThenBy (q => q.EndDate)
      .Select (q => new QualificationRow (q.Trainee, q.Title, q.Type, q.Institute ?? "", Label (q.Status), Day (q.EndDate)))
      .ToList ();
    return header.Table ([
      new (nameof (QualificationRow.Title), "Qualification", 3f),
      new (nameof (QualificationRow.Type), "Type", 1.2f),
      new (nameof (QualificationRow.Institute), "Institute", 2.2f),
      new (nameof (QualificationRow.Status), "Status", 1f),
      new (nameof (QualificationRow.Completed), "Completed", 1f)
    ], rows, nameof (QualificationRow.Trainee), footer: $"{rows.Count} qualification(s)");
  }
}
