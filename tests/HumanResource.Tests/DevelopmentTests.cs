/*
 * Drives the Human Resource development workflow end to end against an HrDatabase of its own. Each
 * test starts from a trainee in a department, with a supervisor and a coach, moving from one
 * position toward another that reports to it, on a competency plan of two 50% milestones. Progress
 * reports are stored, DevelopmentWorkflow is run as the site runs it, and results are read back
 * through fresh contexts. The first test follows approval, BE stages, reminders, promotion,
 * redesignation, delegation and TraineeScope; the second builds every DevelopmentReportCatalog
 * report and document and checks their rows.
 */
using System.Security.Claims;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Reports.Development;
using HumanResource.Services.Development;
using Microsoft.EntityFrameworkCore;
using static HumanResource.Data.DevelopmentSerials;

namespace HumanResource.Tests;

/// <summary>A trainee on a competency plan with its milestones, supervised, coached and reported on.</summary>
public class DevelopmentTests : IAsyncLifetime
{
    /// <summary>
    /// A new HrDatabase for each test class instance, each with a uniquely named database, so tests
    /// share no rows.
    /// </summary>
    private readonly HrDatabase hr = new();
    /// <summary>
    /// Fixed start from which report due dates, the plan start and the report filter's period are
    /// counted.
    /// </summary>
    private static readonly DateTime Start = new(2025, 1, 1);
    private Employee tara = null!, sam = null!, cora = null!;
    private Trainee trainee = null!;
    private DevelopmentPlan plan = null!;
    private Position engineer = null!, senior = null!;

    public async Task InitializeAsync()
    {
        await hr.InitializeAsync();
        var ops = await hr.DepartmentAsync("OPS", "Operations");
        tara = await hr.EmployeeAsync("Tara", department: ops);
        sam = await hr.EmployeeAsync("Sam");
        cora = await hr.EmployeeAsync("Cora");
        var division = await hr.AddAsync(new DevelopmentLookup { Kind = DevelopmentLookupKind.Division, Code = "ENG", Name = "Engineering" }, LookupKey, LookupPrefix);
        engineer = await hr.AddAsync(new Position { PositionNo = "P-1", Title = "Engineer", DivisionId = division.Id, DepartmentId = ops.Id }, PositionKey, PositionPrefix);
        senior = await hr.AddAsync(new Position { PositionNo = "P-2", Title = "Senior engineer", DivisionId = division.Id, ReportsToId = engineer.Id }, PositionKey, PositionPrefix);
        // The trainee holds the first position and targets the second; the supervisor and coach
        // are the other two employees.
        trainee = await hr.AddAsync(new Trainee
        {
            EmployeeId = tara.Id, SupervisorId = sam.Id, CoachId = cora.Id, CurrentPositionId = engineer.Id, TargetPositionId = senior.Id
        }, TraineeKey, TraineePrefix);
        var first = await hr.AddAsync(new Milestone { Code = "VIII.A.1", Name = "Basics" }, MilestoneKey, MilestonePrefix);
        var second = await hr.AddAsync(new Milestone { Code = "VIII.A.2", Name = "Practice" }, MilestoneKey, MilestonePrefix);
        // Two milestones of 50% each, so achieved percentages fill the first to 50 before anything
        // counts on the second.
        plan = await hr.AddAsync(new DevelopmentPlan
        {
            TraineeId = trainee.Id, PlanType = PlanType.Competency, StartDate = Start,
            Milestones = [new() { Sequence = 1, MilestoneId = first.Id, TargetPercent = 50m }, new() { Sequence = 2, MilestoneId = second.Id, TargetPercent = 50m }]
        }, PlanKey, PlanPrefix);
    }

    public Task DisposeAsync() => hr.DisposeAsync();

    /// <summary>Files a progress report and runs what the site runs after it is saved.</summary>
    private async Task<ProgressReport> ReportAsync(int no, Rating rating, decimal achieved, DateTime due, bool completed = true)
    {
        // A completed report is received and completed on its due date; an uncompleted one leaves
        // both empty, which keeps it pending.
        var report = await hr.AddAsync(new ProgressReport
        {
            DevelopmentPlanId = plan.Id, TraineeId = trainee.Id, ReportNo = no, DueDate = due, Rating = rating, AchievedPercent = achieved,
            ReceivedOn = completed ? due : null, CompletedOn = completed ? due : null
        }, ProgressKey, ProgressPrefix);
        await using var context = hr.Context();
        // Recomputes the plan and its reports after the save, in a separate context, as the site
        // does.
        await DevelopmentWorkflow.AfterProgressSavedAsync(context, plan.Id, trainee.Id);
        return report;
    }

    [Fact]
    public async Task Plans_progress_reports_BE_cases_promotion_redesignation_and_delegation()
    {
        await hr.AddAsync(new PlanApprovalEntry { DevelopmentPlanId = plan.Id, Step = PlanApprovalStep.DraftSentToDepartment, StepDate = Start.AddDays(9) }, ApprovalKey, ApprovalPrefix);
        // Carries the recorded approval step onto the plan, checked as DraftSentToDepartment
        // below.
        await using (var context = hr.Context()) await DevelopmentWorkflow.RefreshApprovalStepAsync(context, plan.Id);

        // 60% fills the first milestone and puts 10 on the second: a milestone done earns a promotion.
        var good = await ReportAsync(1, Rating.MeetsExpectation, 60m, Start.AddMonths(4));
        // Three below-expectation reports of 5% each, due at months 6, 8 and 10, from 4 + 2 × (i −
        // 1).
        for (var i = 2; i <= 4; i++) await ReportAsync(i, Rating.BelowExpectation, 5m, Start.AddMonths(4 + 2 * (i - 1)));
        // A fifth report, due 3 days ago and not completed, is what the reminder picks up as
        // overdue.
        await ReportAsync(5, Rating.NotRated, 0m, DateTime.Today.AddDays(-3), completed: false);

        await using (var context = hr.Context())
        {
            var saved = await context.DevelopmentPlans.AsNoTracking().Include(p => p.Milestones).SingleAsync();
            // Achieved total: 60 + 3 × 5 = 75, and the not-rated report adds 0.
            Assert.Equal((PlanApprovalStep.DraftSentToDepartment, 75m), (saved.ApprovalStep, saved.AchievedTotal));
            var reports = await context.ProgressReports.OrderBy(r => r.ReportNo).ToListAsync();
            Assert.True(reports[0].PromotionRequired);
            // Two BE reports are noted; the third puts the trainee on surveillance.
            Assert.Equal([BeStage.None, BeStage.Information, BeStage.Information, BeStage.Surveillance], reports.Take(4).Select(r => r.BeStage));
            // The fourth report, the third BE, carries the count at which BE reports are taken up
            // for action.
            Assert.Equal(BeCycle.BeReportsForAction, reports[3].BeCount);

            var agenda = await BeCases.LoadAsync(context, DateTime.Today, null);
            Assert.Equal(trainee.Id, agenda.Surveillance.Single().TraineeId);
            var reminder = (await ProgressReminders.LoadAsync(context, null, DateTime.Today, ProgressReminders.DefaultDaysAhead)).Single();
            // One reminder, for the fifth report: 3 days overdue, under the trainee's supervisor.
            Assert.Equal(("3 overdue", "Sam"), (reminder.DaysText, reminder.Supervisor));
        }

        var confirmation = await hr.AddAsync(new Promotion
        {
            TraineeId = trainee.Id, DevelopmentPlanId = plan.Id, ProgressReportId = good.Id, Kind = PromotionKind.Confirmation,
            Status = PromotionStatus.Completed, StatusDate = Start.AddMonths(11), ProposedPositionId = senior.Id
        }, PromotionKey, PromotionPrefix);
        var redesignation = await hr.AddAsync(new Redesignation
        {
            TraineeId = trainee.Id, Status = RedesignationStatus.CompletedByHR, EffectiveDate = Start.AddMonths(11), NewSupervisorId = cora.Id
        }, RedesignationKey, RedesignationPrefix);
        await using (var context = hr.Context())
        {
            // The confirmation moves the trainee to the proposed position, closes the plan and
            // marks its report promoted; the redesignation makes the coach the supervisor.
            await DevelopmentWorkflow.AfterPromotionSavedAsync(context, confirmation);
            await DevelopmentWorkflow.ApplyRedesignationAsync(context, redesignation.Id);
            // Applied a second time, the redesignation leaves the recorded previous values naming
            // only the supervisor who was replaced.
            await DevelopmentWorkflow.ApplyRedesignationAsync(context, redesignation.Id);
        }
        await using (var context = hr.Context())
        {
            var moved = await context.Trainees.SingleAsync();
            Assert.Equal((senior.Id, cora.Id), (moved.CurrentPositionId, moved.SupervisorId));
            Assert.False((await context.DevelopmentPlans.SingleAsync()).IsActive);
            Assert.Equal("Supervisor: Sam", (await context.Redesignations.SingleAsync()).PreviousValues);
            Assert.True((await context.ProgressReports.FindAsync(good.Id))!.IsPromoted);
        }

        // Sam hands Tara to a new supervisor for a fortnight; a second hand-over over those days clashes.
        var newcomer = await hr.EmployeeAsync("Nina");
        // The supervisor delegates the trainee to a new employee from a week ago to a week ahead.
        await hr.AddAsync(new Delegation
        {
            FromEmployeeId = sam.Id, ToEmployeeId = newcomer.Id, DateFrom = DateTime.Today.AddDays(-7), DateTo = DateTime.Today.AddDays(7),
            Lines = [new() { TraineeId = trainee.Id }]
        }, DelegationKey, DelegationPrefix);
        await using (var context = hr.Context())
            Assert.NotNull(await DevelopmentWorkflow.DelegationClashAsync(context, new Delegation { FromEmployeeId = sam.Id, DateFrom = DateTime.Today, DateTo = DateTime.Today }));
        // Who sees the trainee: the coach, whoever holds the delegation, and admins; a stranger nobody.
        static ClaimsPrincipal User(string name, string? role = null) =>
            new(new ClaimsIdentity([new Claim(ClaimTypes.Name, name), .. role is null ? Array.Empty<Claim>() : [new Claim(ClaimTypes.Role, role)]], "test"));
        // Whether built straight from the context factory or resolved from the services, the scope
        // gives the coach and the delegate the one trainee, an unknown user an empty set, and an
        // Admin null, which the report builders below take as no filter.
        Assert.Equal([trainee.Id], await new TraineeScope(hr.Get<IDbContextFactory<HumanResourceDbContext>>()).IdsForAsync(User(cora.Email!)));
        Assert.Equal([trainee.Id], await new TraineeScope(hr.Get<IDbContextFactory<HumanResourceDbContext>>()).IdsForAsync(User(newcomer.Email!)));
        Assert.Empty((await hr.Get<TraineeScope>().IdsForAsync(User("someone@example.com")))!);
        Assert.Null(await hr.Get<TraineeScope>().IdsForAsync(User("boss@example.com", "Admin")));
    }

    [Fact]
    public async Task Every_development_report_is_built_from_the_records_for_the_trainees_in_view()
    {
        // A BE report of 20% and an AE report of 40%, so the trainee has achieved 60%.
        await ReportAsync(1, Rating.BelowExpectation, 20m, Start.AddMonths(4));
        await ReportAsync(2, Rating.AboveExpectation, 40m, Start.AddMonths(8));
        var meeting = await hr.AddAsync(new CommitteeMeeting
        {
            MeetingDate = Start.AddMonths(9), Cases = [new() { TraineeId = trainee.Id, ProgressReportId = 1, Stage = BeStage.Information, BeCount = 1 }]
        }, CommitteeKey, CommitteePrefix);
        await hr.AddAsync(new CommitteeAction { CommitteeMeetingId = meeting.Id, TraineeId = trainee.Id, Kind = CommitteeItemKind.Action, Description = "Pair with a mentor", AssignedToId = cora.Id },
            ActionKey, ActionPrefix);
        await hr.AddAsync(new ReviewMeeting { TraineeId = trainee.Id, MeetingDate = Start.AddMonths(9), Held = true, Agenda = "Review" }, ReviewKey, ReviewPrefix);
        await hr.AddAsync(new Qualification { TraineeId = trainee.Id, Title = "B.Tech", Status = ActivityStatus.Completed }, QualificationKey, QualificationPrefix);

        await using var context = hr.Context();
        var filter = new DevelopmentReportFilter(Start, Start.AddYears(1).AddDays(-1), null);
        var brand = new ReportBrand("Best Works", "Chennai", "#204060");
        // Builds a report, checks that it exports to a non-empty PDF, and returns its rows; a null
        // visible set puts no filter on trainees, and an empty set hides them all.
        async Task<System.Collections.IList> RowsOf(DevelopmentReportKind kind, HashSet<int>? visible = null)
        {
            using var report = await DevelopmentReportCatalog.BuildAsync(context, kind, filter, visible, brand, Start.AddYears(1));
            using var pdf = new MemoryStream();
            report.ExportToPdf(pdf);
            Assert.True(pdf.Length > 0, kind.ToString());
            return (System.Collections.IList)report.DataSource!;
        }

        // Every report kind must build and export, even those checked no further.
        foreach (var kind in Enum.GetValues<DevelopmentReportKind>()) await RowsOf(kind);
        var trainees = Assert.IsType<DevelopmentReportCatalog.TraineeRow>(Assert.Single(await RowsOf(DevelopmentReportKind.TraineesOnDevelopment)));
        Assert.Equal(("Operations", "Sam", "Cora", "60%"), (trainees.Department, trainees.Supervisor, trainees.Coach, trainees.Achieved));
        var progress = Assert.IsType<DevelopmentReportCatalog.SummaryRow>(Assert.Single(await RowsOf(DevelopmentReportKind.ProgressByTrainee)));
        // Two reports, one AE and one BE, with the later AE as the last rating.
        Assert.Equal((2, 1, 1, "AE"), (progress.Reports, progress.AE, progress.BE, progress.LastRating));
        var pending = Assert.IsType<DevelopmentReportCatalog.PendingRow>(Assert.Single(await RowsOf(DevelopmentReportKind.PlansAwaitingApproval)));
        Assert.Equal(("Not submitted", "364"), (pending.Step, pending.Days));
        var kpi = Assert.IsType<DevelopmentReportCatalog.KpiRow>(Assert.Single(await RowsOf(DevelopmentReportKind.BeCaseKpis)));
        // One information case from the committee meeting and one action assigned to the coach,
        // still open.
        Assert.Equal((1, 1, 1), (kpi.Information, kpi.Actions, kpi.Open));
        Assert.Equal("Engineer", ((DevelopmentReportCatalog.PositionRow)(await RowsOf(DevelopmentReportKind.PositionReporting))[0]).Title);
        // A user who sees nobody gets empty reports.
        Assert.Empty(await RowsOf(DevelopmentReportKind.ProgressReports, []));

        // The documents print one record each, and none of a trainee out of view.
        var promotion = await hr.AddAsync(new Promotion { TraineeId = trainee.Id, Kind = PromotionKind.Interim, Status = PromotionStatus.Initiated }, PromotionKey, PromotionPrefix);
        var redesignation = await hr.AddAsync(new Redesignation { TraineeId = trainee.Id, Status = RedesignationStatus.Draft }, RedesignationKey, RedesignationPrefix);
        foreach (var (kind, id) in new[] { (DevelopmentDocumentKind.Plan, plan.Id), (DevelopmentDocumentKind.Progress, 1), (DevelopmentDocumentKind.Review, 1),
                     (DevelopmentDocumentKind.Committee, meeting.Id), (DevelopmentDocumentKind.Promotion, promotion.Id), (DevelopmentDocumentKind.Redesignation, redesignation.Id) })
        {
            // Each document prints the one record of its id, with no trainee filter.
            using var document = await DevelopmentReportCatalog.BuildDocumentAsync(context, kind, id, null, brand);
            using var pdf = new MemoryStream();
            document!.ExportToPdf(pdf);
            Assert.True(pdf.Length > 0, kind.ToString());
        }
        var milestones = (List<DevelopmentReportCatalog.LineRow>)(await DevelopmentReportCatalog.BuildDocumentAsync(context, DevelopmentDocumentKind.Plan, plan.Id, null, brand))!.DataSource!;
        // The first milestone is filled, because the 60% achieved covers its 50% target.
        Assert.Equal(("VIII.A.1 - Basics", "50%", "Complete"), (milestones[0].B, milestones[0].E, milestones[0].F));
        // With no trainee in view the document is not built at all.
        Assert.Null(await DevelopmentReportCatalog.BuildDocumentAsync(context, DevelopmentDocumentKind.Plan, plan.Id, [], brand));
    }
}
