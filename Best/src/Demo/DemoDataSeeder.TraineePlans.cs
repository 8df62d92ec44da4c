/*
 * Builds a linked set of sample development data relative to the injected `today`, so every date
 * stays recent whenever it runs. It saves records in dependency order: lookups, roles, positions
 * and milestones first, then trainees with plans and progress reports, then committee, review,
 * promotion, qualification, internship, delegation and redesignation records. Later records use
 * the Ids of earlier saved ones. Workflow hooks run on short-lived contexts from `hrFactory`: once
 * per plan after all progress reports exist, and once after the promotion application is saved.
 */
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.EntityFrameworkCore;

namespace Best.Demo;

/// <summary>
/// Seed of sample trainees and milestone plans, so a fresh environment has working data to explore.
/// </summary>
public sealed partial class DemoDataSeeder(IDbContextFactory<HumanResourceDbContext> hrFactory,
    IDbContextFactory<HrEmployeeDbContext> employees, DateTime today)
{
    /// <summary>
    /// Every insert is awaited before the next, because each later record takes its foreign keys
    /// from entities returned by earlier `Add` calls.
    /// </summary>
    public async Task SeedIfEmptyAsync()
    {
        // These three employees are reused below as role holders, meeting attendees, action
        // assignee and delegation parties.
        var supervisor = Employee("D. Lindqvist");
        var hrOfficer = Employee("F. Moreau");
        var admin = Employee("H. Tanaka");

        // Lookups.
        var lookups = new Dictionary<string, DevelopmentLookup>();
        // Each tuple is stored in `lookups` by its Code alone, regardless of kind. Codes must
        // therefore be unique across kinds, since the indexer assignment would silently replace an
        // earlier entry with the same code.
        foreach (var (kind, code, name) in new (DevelopmentLookupKind Kind, string Code, string Name)[]
        {
            (DevelopmentLookupKind.Category, "GRD", "Graduate engineer"),
            (DevelopmentLookupKind.Category, "SKL", "Skilled trades"),
            (DevelopmentLookupKind.Grade, "G2", "Grade 2"),
            (DevelopmentLookupKind.Grade, "G3", "Grade 3"),
            (DevelopmentLookupKind.Grade, "G4", "Grade 4"),
            (DevelopmentLookupKind.Division, "PRJ", "Projects"),
            (DevelopmentLookupKind.ActionType, "COA", "Coaching"),
            (DevelopmentLookupKind.ActionBy, "HR", "HR"),
            (DevelopmentLookupKind.ActionStatus, "OPN", "Open"),
            (DevelopmentLookupKind.ActionStatus, "DON", "Done"),
            (DevelopmentLookupKind.QualificationType, "DEG", "Degree"),
            (DevelopmentLookupKind.QualificationType, "PG", "Post-graduate"),
            (DevelopmentLookupKind.QualificationType, "DIP", "Diploma"),
            (DevelopmentLookupKind.MemoType, "RDM", "Redesignation memo"),
        })
        {
            // The saved lookup is kept so its Id can serve as a foreign key; for example "G3"
            // becomes the JobGradeId of P-102 and P-202.
            lookups[code] = await Add(new DevelopmentLookup { Kind = kind, Code = code, Name = name },
                                      "DevLookup", "DL");
        }

        // Roles.
        await Add(new DevelopmentRole { EmployeeId = supervisor.Id, IsSupervisor = true, IsCommitteeMember = true },
                   "DevRole", "DR");
        // One employee holds several development roles at once, which is why the same person later
        // attends the meeting, is assigned the action and receives the delegation.
        await Add(new DevelopmentRole
        {
            EmployeeId = hrOfficer.Id, IsHrDevelopment = true, IsLdOfficer = true,
            IsCoach = true, IsCommitteeMember = true,
        }, "DevRole", "DR");
        // The admin holds only the HR admin flag, unlike the other two role holders.
        await Add(new DevelopmentRole { EmployeeId = admin.Id, IsHrAdmin = true }, "DevRole", "DR");

        // Positions.
        var positions = new Dictionary<string, Position>();
        // Each grade string must match a code added above, or the dictionary indexer throws
        // KeyNotFoundException.
        foreach (var (no, title, grade) in new (string No, string Title, string Grade)[]
        {
            ("P-101", "Junior Site Engineer", "G2"), ("P-102", "Site Engineer", "G3"),
            ("P-103", "Senior Site Engineer", "G4"), ("P-201", "Helper", "G2"),
            ("P-202", "Driver", "G3"), ("P-203", "Store Assistant", "G2"), ("P-204", "Store Keeper", "G3"),
        })
        {
            // All positions share the PRJ division and the `site` department. They are keyed by
            // PositionNo for the promotion and redesignation records below.
            positions[no] = await Add(new Position
            {
                PositionNo = no, Title = title, JobGradeId = lookups[grade].Id,
                DivisionId = lookups["PRJ"].Id, DepartmentId = site.Id,
            }, "Position", "PS");
        }

        // Milestones.
        var m1 = await Add(new Milestone
        {
            Code = "M1", Name = "Foundation", Years = 1,
            Description = "Works safely and correctly under supervision.",
        }, "Milestone", "MS");
        // Both milestones carry Years = 1.
        var m2 = await Add(new Milestone
        {
            Code = "M2", Name = "Independent work", Years = 1,
            Description = "Plans and completes the work alone.",
        }, "Milestone", "MS");

        // Trainees and plans.
        var trainee1 = await Plan(Employee("Er. L. Novak"), "GRD", "P-101", "P-103", 12, PlanApprovalStep.Approved);
        // Reports run from eight months ago to one month ahead, so the plan holds both assessed
        // and upcoming entries; the result of the second report is kept for the promotion
        // recommendation.
        await Tick(trainee1, 1, today.AddMonths(-8), Rating.OutstandingMet, 25, true);
        var second = await Tick(trainee1, 2, today.AddMonths(-4), Rating.ExceededExpectation, 30, true);
        await Tick(trainee1, 3, today.AddMonths(1), Rating.NotAssessed, 0, false);

        // Three below-expectation reports in a row set up the committee case; `third` is the
        // report it concerns and `fourth`, the later outstanding one, anchors the review meeting.
        var trainee2 = await Plan(Employee("B. Kowalski"), "SKL", "P-203", "P-204", 11, PlanApprovalStep.Approved);
        await Tick(trainee2, 1, today.AddMonths(-8), Rating.BelowExpectation, 5, true);
        await Tick(trainee2, 2, today.AddMonths(-6), Rating.BelowExpectation, 5, true);
        var third = await Tick(trainee2, 3, today.AddMonths(-4), Rating.BelowExpectation, 5, true);
        var fourth = await Tick(trainee2, 4, today.AddMonths(-2), Rating.OutstandingMet, 15, true);
        await Tick(trainee2, 5, today.AddMonths(2), Rating.NotAssessed, 0, false);

        // This plan stays PendingApproval, and this trainee is the one given the redesignation at
        // the end.
        var trainee3 = await Plan(Employee("C. Mendes"), "SKL", "P-201", "P-202", 6, PlanApprovalStep.PendingApproval);
        await Tick(trainee3, 1, today.AddMonths(-2), Rating.OutstandingMet, 20, true);
        await Tick(trainee3, 2, today.AddDays(-12), Rating.NotAssessed, 0, false);

        // The second report, four months ago, is the one the promotion application points to.
        var trainee4 = await Plan(Employee("Er. N. Haddad"), "GRD", "P-101", "P-102", 25, PlanApprovalStep.Approved);
        await Tick(trainee4, 1, today.AddMonths(-13), Rating.OutstandingMet, 50, true);
        var applicationReport = await Tick(trainee4, 2, today.AddMonths(-4), Rating.ExceededExpectation, 50, true);

        // This single context is shared by all four workflow calls and is disposed once they
        // finish.
        await using (var h = await hrFactory.CreateDbContextAsync())
        {
            // Each `Plan` result deconstructs into its Trainee and Plan, giving the Ids the hook
            // needs.
            foreach (var (trainee, plan) in new[] { trainee1, trainee2, trainee3, trainee4 })
            {
                await DevelopmentWorkflow.AfterProgressSavedAsync(h, plan.Id, trainee.Id);
            }
        }

        // A committee meeting on the below-expectation reports: a case for the third of them, the
        // meeting then set on that progress report, a coaching action to follow up and an extension.
        var meetingId = (await Add(new CommitteeMeeting
        {
            MeetingDate = today.AddMonths(-3), FromTime = new TimeSpan(10, 0, 0), ToTime = new TimeSpan(11, 0, 0),
            Venue = "Site office", NextMeetingDate = today.AddMonths(1),
            AttendeeIds = $"{supervisor.Id},{hrOfficer.Id}",
            Notes = "Quarterly review of below-expectation cases.",
            Cases = [new CommitteeCase
            {
                // The case links to the third below-expectation report, matching BeCount = 3.
                ProgressReportId = third.Id, TraineeId = trainee2.Trainee.Id, Stage = BeStage.Be2,
                BeCount = 3, Outcome = "Weekly coaching for three months.",
            }],
        }, "CommitteeMeeting", "CM")).Id;
        // The meeting Id exists only after the meeting is saved, so the report is linked in a
        // fresh context. The report is loaded and tracked, and SaveChangesAsync writes the changed
        // CommitteeMeetingId; FirstAsync throws if the report is not found.
        await using (var h = await hrFactory.CreateDbContextAsync())
        {
            (await h.ProgressReports.FirstAsync(r => r.Id == third.Id)).CommitteeMeetingId = meetingId;
            await h.SaveChangesAsync();
        }
        // The follow-up action resolves its "action by" and status from the HR and OPN lookup
        // codes and is due twenty days from `today`.
        await Add(new CommitteeAction
        {
            CommitteeMeetingId = meetingId, TraineeId = trainee2.Trainee.Id,
            Kind = CommitteeItemKind.Action,
            Description = "Weekly coaching on store records.",
            ActionById = lookups["HR"].Id, AssignedToId = hrOfficer.Id,
            DueDate = today.AddDays(20), StatusId = lookups["OPN"].Id, FollowUp = true,
        }, "CommitteeAction", "CA");
        // The extension item sets no assignee, due date or status, only its kind and text.
        await Add(new CommitteeAction
        {
            CommitteeMeetingId = meetingId, TraineeId = trainee2.Trainee.Id,
            Kind = CommitteeItemKind.Extension,
            Description = "Milestone M1 extended by three months.",
        }, "CommitteeAction", "CA");
        // The review meeting is a week ahead and tied to `fourth`, the report after the
        // committee's coaching plan.
        await Add(new ReviewMeeting
        {
            TraineeId = trainee2.Trainee.Id, DevelopmentPlanId = trainee2.Plan.Id,
            ProgressReportId = fourth.Id, CategoryId = lookups["COA"].Id,
            MeetingDate = today.AddDays(7), Agenda = "Progress since the committee's coaching plan.",
        }, "ReviewMeeting", "RM");
        // A promotion recommendation, and a promotion application that ended in a promotion; the
        // workflow then runs on the latter.
        await Add(new Promotion
        {
            TraineeId = trainee1.Trainee.Id, DevelopmentPlanId = trainee1.Plan.Id,
            ProgressReportId = second.Id, Kind = PromotionKind.Recommendation,
            Status = PromotionStatus.SubmittedToLd, StatusDate = today.AddDays(-10),
            CurrentPositionId = positions["P-101"].Id, ProposedPositionId = positions["P-102"].Id,
            Justification = "Foundation milestone reached ahead of plan.",
        }, "Promotion", "PM");
        // Only this promotion is kept, because the workflow hook below runs on the application and
        // not on the recommendation.
        var promotion = await Add(new Promotion
        {
            TraineeId = trainee4.Trainee.Id, DevelopmentPlanId = trainee4.Plan.Id,
            ProgressReportId = applicationReport.Id, Kind = PromotionKind.Application, Status = PromotionStatus.Promoted,
            StatusDate = today.AddMonths(-3), CurrentPositionId = positions["P-101"].Id,
            ProposedPositionId = positions["P-102"].Id, Justification = "Every milestone complete.",
        }, "Promotion", "PM");
        // The promotion hook runs after the promotion is saved, on its own context.
        await using (var h = await hrFactory.CreateDbContextAsync())
        {
            await DevelopmentWorkflow.AfterPromotionSavedAsync(h, promotion);
        }

        // Qualifications, an internship, and a delegation.
        await Add(new Qualification
        {
            TraineeId = trainee1.Trainee.Id, QualificationTypeId = lookups["DEG"].Id,
            Title = "B.E. Civil Engineering", Institute = "Anna University",
            StartDate = today.AddYears(-6), EndDate = today.AddYears(-2), Status = ActivityStatus.Completed,
        }, "Qualification", "QL");
        // Starting five months ago and ending nineteen months ahead gives a 24-month in-progress
        // course.
        await Add(new Qualification
        {
            TraineeId = trainee1.Trainee.Id, QualificationTypeId = lookups["PG"].Id,
            Title = "M.E. Structural Engineering (part time)", Institute = "Anna University",
            StartDate = today.AddMonths(-5), EndDate = today.AddMonths(19),
            Status = ActivityStatus.InProgress,
        }, "Qualification", "QL");
        await Add(new Qualification
        {
            TraineeId = trainee2.Trainee.Id, QualificationTypeId = lookups["DIP"].Id,
            Title = "Diploma in Stores Management", Institute = "Government Polytechnic",
            StartDate = today.AddMonths(-2), EndDate = today.AddMonths(10),
            Status = ActivityStatus.InProgress,
        }, "Qualification", "QL");
        // Running from three months ago to one month ago, the internship starts at the committee
        // meeting date and is already completed.
        await Add(new Internship
        {
            TraineeId = trainee2.Trainee.Id, Organisation = office.Name,
            Area = "Stock records and purchase bills", StartDate = today.AddMonths(-3),
            EndDate = today.AddMonths(-1), Status = ActivityStatus.Completed,
            Notes = "Part of the committee's coaching plan.",
        }, "Internship", "IN");
        // The delegation runs from three days ago to ten days ahead, so it covers `today` and two
        // trainees through its two lines.
        await Add(new Delegation
        {
            FromEmployeeId = supervisor.Id, ToEmployeeId = hrOfficer.Id,
            DateFrom = today.AddDays(-3), DateTo = today.AddDays(10),
            Notes = "Supervisor on leave.",
            Lines = [new DelegationLine { TraineeId = trainee1.Trainee.Id },
                     new DelegationLine { TraineeId = trainee2.Trainee.Id }],
        }, "Delegation", "DG");

        // The new position P-202 is the target position passed for this trainee's plan, and the
        // change takes effect fourteen days from `today`.
        await Add(new Redesignation
        {
            TraineeId = trainee3.Trainee.Id, MemoTypeId = lookups["RDM"].Id,
            MemoRef = "HR/RD/014", MemoDate = today.AddDays(-4), EffectiveDate = today.AddDays(14),
            Status = RedesignationStatus.SubmittedToCommittee, NewCurrentPositionId = positions["P-202"].Id,
            NewDepartmentId = site.Id,
        }, "Redesignation", "RD");
    }
}
