/*
 * Describes each development report and builds it. Title, Blurb and Uses map a report kind to its
 * heading, its one-line description and the dates it reads. Title falls back to the enum name for
 * an unlisted kind, and Blurb falls back to an empty string. BuildAsync first asks Uses which
 * dates apply, resolves them through DateRange.For and turns only those into subtitle parts under
 * a branded header. It then hands that one header to the builder for the kind, and throws for a
 * kind it does not list.
 */
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

/// <summary>
/// The development reports: their titles, their descriptions, the dates each of them
/// uses, and the building of each report.
/// </summary>
public static partial class DevelopmentReportCatalog
{
  /// <summary>
  /// Format for every printed date: two-digit day, abbreviated month name and four-digit year. With
  /// no format provider given, the month name follows the current culture.
  /// </summary>
  private const string D = "dd-MMM-yyyy";

  /// <summary>
  /// A null date prints as an empty string, so a missing date leaves a blank cell instead of
  /// throwing.
  /// </summary>
  private static string Day (DateTime? date) =>
    date?.ToString (D) ?? string.Empty;

  /// <summary>
  /// Inserts a space only where a lowercase letter is directly followed by an uppercase one, so
  /// BeCaseKpis becomes "Be Case Kpis". A run of capitals such as "ABC" stays joined because the
  /// lookbehind needs a lowercase letter.
  /// </summary>
  private static string Label<TEnum> (TEnum value) where TEnum : struct, Enum =>
    Regex.Replace (value.ToString (), "(?<=[a-z])(?=[A-Z])", " ");

  /// <summary> The title printed on each report. </summary>
  public static string Title (DevelopmentReportKind kind) => kind switch
  {
    DevelopmentReportKind.TraineesOnDevelopment => "Trainees on development",
    DevelopmentReportKind.PositionReporting => "Positions and reporting lines",
    DevelopmentReportKind.PlansAwaitingApproval => "Development plans awaiting approval",
    DevelopmentReportKind.PlanApprovalSummary => "Development plan approval summary",
    DevelopmentReportKind.ProgressReports => "Progress reports due in the period",
    DevelopmentReportKind.OutstandingProgressReports => "Outstanding progress reports",
    DevelopmentReportKind.ProgressByTrainee => "Progress by trainee",
    DevelopmentReportKind.ReviewMeetings => "Review meetings",
    DevelopmentReportKind.CommitteeActionStatus => "Committee actions and their status",
    DevelopmentReportKind.BeCaseKpis => "BE committee KPIs",
    DevelopmentReportKind.Promotions => "Promotions",
    DevelopmentReportKind.ConfirmedInPeriod => "Confirmed in the period",
    DevelopmentReportKind.Redesignations => "Redesignations",
    DevelopmentReportKind.Delegations => "Delegations",
    DevelopmentReportKind.Qualifications => "Academic qualifications",
    _ => kind.ToString ()
  };

  /// <summary> A line describing the report. </summary>
  public static string Blurb (DevelopmentReportKind kind) => kind switch
  {
    DevelopmentReportKind.TraineesOnDevelopment =>
      "Every active trainee by department: positions, supervisor, coach, open plan and how far it has got.",
    DevelopmentReportKind.PositionReporting =>
      "Every position by division, with its grade, the position it reports to and the trainee in it.",
    DevelopmentReportKind.PlansAwaitingApproval =>
      "Open plans not yet approved by L&D, with the step reached and how long ago.",
    DevelopmentReportKind.PlanApprovalSummary =>
      "How many open plans stand at each approval step.",
    DevelopmentReportKind.ProgressReports =>
      "Progress reports due between the dates, with their rating, achieved % and BE stage.",
    DevelopmentReportKind.OutstandingProgressReports =>
      "Reports due by the date and not completed, with the days overdue.",
    DevelopmentReportKind.ProgressByTrainee =>
      "Per trainee: reports so far, how many AE / ME / BE, the plan's achieved % and the latest rating.",
    DevelopmentReportKind.ReviewMeetings =>
      "Review and coaching meetings between the dates, with the agenda and the assessment.",
    DevelopmentReportKind.CommitteeActionStatus =>
      "The actions and decisions of the committee meetings between the dates, who owns them and their status.",
    DevelopmentReportKind.BeCaseKpis =>
      "Per committee meeting: the cases taken up by stage, the actions and decisions, and how many are still open.",
    DevelopmentReportKind.Promotions =>
      "Promotions whose status date falls between the dates, by status.",
    DevelopmentReportKind.ConfirmedInPeriod =>
      "Trainees confirmed (plan closed) between the dates.",
    DevelopmentReportKind.Redesignations =>
      "Redesignations taking effect between the dates, with the new values and what was before.",
    DevelopmentReportKind.Delegations =>
      "Delegations running at any time between the dates and the trainees handed over.",
    DevelopmentReportKind.Qualifications =>
      "Every trainee's academic qualifications.",
    _ => string.Empty
  };

  /// <summary>
  /// What a report uses of the dates at the top: the period, an "as at" day and a
  /// "due by" day.
  /// - the positions and reporting lines use none of them;
  /// - the trainees, the plans, progress by trainee and the qualifications use "due by";
  /// - the outstanding progress reports use "as at" and "due by";
  /// - the committee reports and the delegations use the period alone;
  /// - the rest use the period and "due by".
  /// </summary>
  public static (bool Period, bool AsAt, bool DueBy) Uses (DevelopmentReportKind kind) => kind switch
  {
    DevelopmentReportKind.TraineesOnDevelopment
      or DevelopmentReportKind.PlansAwaitingApproval
      or DevelopmentReportKind.PlanApprovalSummary
      or DevelopmentReportKind.ProgressByTrainee
      or DevelopmentReportKind.Qualifications => (false, false, true),
    DevelopmentReportKind.PositionReporting => (false, false, false),
    DevelopmentReportKind.OutstandingProgressReports => (false, true, true),
    DevelopmentReportKind.CommitteeActionStatus
      or DevelopmentReportKind.BeCaseKpis
      or DevelopmentReportKind.Delegations => (true, false, false),
    _ => (true, false, true)
  };

  /// <summary>
  /// Every field is a string, so dates, percentages and names are formatted before they reach the
  /// report.
  /// </summary>
  public sealed record class TraineeRow (
    string Department,
    string Trainee,
    string EmployeeNo,
    string Track,
    string CurrentPosition,
    string TargetPosition,
    string Supervisor,
    string Coach,
    string Plan,
    string Achieved
  );

  /// <summary>
  /// A flat text row for one position, already formatted for printing.
  /// </summary>
  public sealed record class PositionRow (
    string Division,
    string PositionNo,
    string Title,
    string Grade,
    string Department,
    string ReportsTo,
    string Holder
  );

  /// <summary>
  /// Step is compared to the exact text "Confirmed" in BuildAsync to pick confirmed trainees, so a
  /// change to how steps are spelled changes that report. Since and Days are stored as text, not as
  /// numbers.
  /// </summary>
  public sealed record class PendingRow (
    string Department,
    string Plan,
    string Trainee,
    string Type,
    string Start,
    string Step,
    string Since,
    string Days
  );

  /// <summary>
  /// Unlike the other rows, Plans is a real int, because it holds the number of open plans at each
  /// step.
  /// </summary>
  public sealed record class CountRow (
    string Step,
    int Plans
  );

  /// <summary>
  /// today is used only as the fallback when the filter has no as-at date. The visible set is
  /// passed on unchanged to every query builder.
  /// </summary>
  public static async Task<XtraReport> BuildAsync
  (
    HumanResourceDbContext db,
    DevelopmentReportKind kind,
    DevelopmentReportFilter filter,
    HashSet<int>? visible,
    ReportBrand brand,
    DateTime today
  )
  {
    var (period, asAt, dueBy) = Uses (kind);
    // The as-at day falls back to today here, and the same expression is reused below. This keeps
    // the dates in the range, the subtitle and the outstanding-report query in step.
    var dates = DateRange.For (filter, period, filter.AsAt ?? today, dueBy);

    var subtitle = new List<KeyValuePair<string, string>>();
    // Period parts come from DateRange.Parts, which also receives the filter's branding text.
    if (period) subtitle.AddRange (DateRange.Parts (dates.From, dates.To, filter.BrandingText));
    // The "As at" line uses the same fallback to today that the outstanding-report query receives.
    if (asAt) subtitle.Add (new ("As at", (filter.AsAt ?? today).ToString (D)));
    // The due-by day printed is dates.To, the end of the resolved range, not a separate filter
    // value.
    if (dueBy) subtitle.Add (new ("Due by", dates.To.ToString (D)));

    // The header is built once, before the dispatch, and is shared by whichever builder runs.
    var header = ReportPrint.Branded (Title (kind), brand, subtitle);

    // Three kinds reuse the Pending query: the pending list, the step summary, and
    // confirmed-in-period, which keeps only rows whose Step is exactly "Confirmed". Promotions and
    // redesignations share MovementRows and differ only in the kind passed. The outstanding report
    // gets its department, branding text and as-at day directly instead of a range. Positions and
    // qualifications take no dates at all. An unlisted kind throws InvalidOperationException.
    return kind switch
    {
      DevelopmentReportKind.TraineesOnDevelopment => TraineesOnDevelopment (
        await Trainees (db, visible), header),
      DevelopmentReportKind.PositionReporting => await PositionReporting (db, visible, header),
      DevelopmentReportKind.PlansAwaitingApproval => PlansAwaitingApproval (
        await Pending (db, visible, dates), dates, header),
      DevelopmentReportKind.PlanApprovalSummary => PlanApprovalSummary (
        await Pending (db, visible, dates), header),
      DevelopmentReportKind.ProgressReports => await ProgressReports (db, visible, dates, header),
      DevelopmentReportKind.OutstandingProgressReports => await OutstandingProgressReports (
        db, visible, filter.DepartmentId, filter.BrandingText, filter.AsAt ?? today, header),
      DevelopmentReportKind.ProgressByTrainee => await ProgressByTrainee (
        db, visible, dates, header),
      DevelopmentReportKind.ReviewMeetings => await ReviewMeetings (
        db, visible, dates, header),
      DevelopmentReportKind.CommitteeActionStatus => await CommitteeActions (
        db, visible, dates, header),
      DevelopmentReportKind.BeCaseKpis => await BeCaseKpis (
        db, visible, dates, header),
      DevelopmentReportKind.Promotions => await MovementRows (
        db, DevelopmentReportKind.Promotions, visible, dates, header),
      DevelopmentReportKind.ConfirmedInPeriod => ConfirmedInPeriod (
        (await Pending (db, visible, dates)).Where (x => x.Step == "Confirmed").ToList (), header),
      DevelopmentReportKind.Redesignations => await MovementRows (
        db, DevelopmentReportKind.Redesignations, visible, dates, header),
      DevelopmentReportKind.Delegations => await Delegations (db, visible, dates, header),
      DevelopmentReportKind.Qualifications => await Qualifications (db, visible, header),
      _ => throw new InvalidOperationException ("Unknown development report.")
    };
  }
}
