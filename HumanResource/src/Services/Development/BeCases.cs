/*
 * Builds the BE-cases agenda from two untracked queries that share one optional trainee filter.
 * Rated progress reports received by the end of the as-on day are read first. They are then
 * reduced in memory to each trainee's latest report, which is kept only when it sits in one of the
 * three BE stages. Open follow-up committee actions come from a second query. The cases are sorted
 * by trainee name once, then split into the three stage lists.
 */
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services.Development;

/// <summary>
/// The data behind the BE-cases agenda: per-stage read-only rows.
/// One BE case is the latest received progress report of a trainee that
/// is in a BE Information / Action / Surveillance stage. Open follow-up
/// committee actions are loaded alongside.
/// </summary>
public static class BeCases
{
    /// <summary>
    /// Rating holds the short rating text. LastMeeting is the meeting serial of the trainee's most
    /// recent report that had a committee meeting, which need not be this case's report.
    /// </summary>
    public sealed record CaseRow(int ReportId, string Report, int TraineeId,
        string Trainee, string? Plan, DateTime? ReceivedOn, string? Rating,
        int BeCount, int SurveillanceCount, BeStage Stage, string? LastMeeting,
        string? Supervisor);

    public sealed record FollowUpRow(int ActionId, string? Action, string Meeting,
        DateTime? MeetingDate, string? Trainee, string? Description,
        string? AssignedTo, DateTime? DueDate, string? Status);

    public sealed record Agenda(List<CaseRow> Information, List<CaseRow> Action,
        List<CaseRow> Surveillance, List<FollowUpRow> FollowUp)
    {
        /// <summary>
        /// Yields Information rows, then Action rows, then Surveillance rows, each already in
        /// trainee-name order.
        /// </summary>
        public IEnumerable<CaseRow> AllCases =>
            Information.Concat(Action).Concat(Surveillance);
    }

    /// <summary>
    /// Load the three stage lists and the open follow-up actions for the
    /// given trainees (all trainees when none are given).
    /// </summary>
    public static async Task<Agenda> LoadAsync(HumanResourceDbContext context,
        DateTime asOn, HashSet<int>? visible)
    {
        // until is midnight after asOn, so the strict comparison keeps reports received at any
        // time on asOn; asOn at 14:30 on a day gives the start of the following day.
        var until = asOn.Date.AddDays(1);
        // A null set leaves ids null, which turns off the trainee filter in both queries; an empty
        // set matches no trainee at all.
        var ids = visible?.ToList();
        var reports = await context.ProgressReports.AsNoTracking()
            .Where(r => r.Rating != Rating.NotRated && r.ReceivedOn != null && r.ReceivedOn < until
                     && (ids == null || ids.Contains(r.TraineeId)))
            .Select(r => new
            {
                r.Id,
                r.SerialNumber,
                r.TraineeId,
                Trainee = r.Trainee.Employee.Name,
                Plan = r.DevelopmentPlan.SerialNumber,
                r.ReceivedOn,
                r.Rating,
                r.BeCount,
                r.SurveillanceCount,
                r.BeStage,
                Meeting = r.CommitteeMeeting != null ? r.CommitteeMeeting.SerialNumber : null,
                Supervisor = r.Trainee.Supervisor == null ? string.Empty : r.Trainee.Supervisor.Name
            })
            .ToListAsync();
        // Grouping runs in memory after the load. Ties on ReceivedOn go to the higher Id. The
        // stage filter is applied after the latest report is picked, so a trainee whose newest
        // report has left the BE stages drops out, even if older reports were in one.
        var cases = reports.GroupBy(r => r.TraineeId)
            .Select(g => new
            {
                Rep = g.OrderByDescending(r => r.ReceivedOn).ThenByDescending(r => r.Id).First(),
                LastMeeting = g.Where(r => r.Meeting != null).OrderByDescending(r => r.ReceivedOn)
                    .Select(r => r.Meeting).FirstOrDefault()
            })
            .Where(x => x.Rep.BeStage is BeStage.Information or BeStage.Action or BeStage.Surveillance)
            .Select(x => new CaseRow(x.Rep.Id, x.Rep.SerialNumber, x.Rep.TraineeId,
                x.Rep.Trainee, x.Rep.Plan, x.Rep.ReceivedOn, DevelopmentText.Short(x.Rep.Rating),
                x.Rep.BeCount, x.Rep.SurveillanceCount, x.Rep.BeStage, x.LastMeeting,
                x.Rep.Supervisor))
            .ToList();
        // Sorting here, before the split, keeps every stage list in trainee-name order.
        var sortedCases = cases.OrderBy(r => r.Trainee).ToList();

        // Only open follow-up items of kind Action are loaded, earliest due date first.
        var actions = await context.CommitteeActions.AsNoTracking()
            .Where(a => a.FollowUp && !a.IsClosed && a.Kind == CommitteeItemKind.Action
                     && (ids == null || ids.Contains(a.TraineeId)))
            .OrderBy(a => a.DueDate)
            .Select(a => new FollowUpRow(a.Id, a.SerialNumber, a.CommitteeMeeting.SerialNumber,
                a.CommitteeMeeting.MeetingDate, a.Trainee.Employee.Name, a.Description,
                a.AssignedTo == null ? null : a.AssignedTo.Name, a.DueDate,
                a.Status == null ? null : a.Status.Name))
            .ToListAsync();
        return new Agenda(
            sortedCases.Where(r => r.Stage == BeStage.Information).ToList(),
            sortedCases.Where(r => r.Stage == BeStage.Action).ToList(),
            sortedCases.Where(r => r.Stage == BeStage.Surveillance).ToList(),
            actions);
    }
}
