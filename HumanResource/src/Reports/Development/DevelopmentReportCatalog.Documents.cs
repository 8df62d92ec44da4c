/*
 * Turns one stored development record into a printable report, or null when the record is missing,
 * its kind is unknown or its trainee is outside the caller's visible set. Every call first loads
 * all employees, positions, development lookups and departments into id-keyed dictionaries. The
 * local helpers turn optional ids into display text through those dictionaries. Each case then
 * loads its record with the related rows it prints and maps them to header fields, free-text
 * sections and, for some kinds, a six-column table. The local Report helper hands these, with the
 * brand's letterhead, to DevelopmentReportBuilder.Create.
 */
using DevExpress.Drawing;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Reports.Development;

/// <summary>
/// The development documents, assembled into printable reports: the development plan (with
/// its milestones), progress report (with the plan's milestones and the achieved
/// percentages), development review meeting, a committee meeting's minutes (with the
/// cases taken up beneath the actions), a promotion or confirmation form and a
/// redesignation memo
/// </summary>
public static partial class DevelopmentReportCatalog
{
    /// <summary>
    /// Builds the report, or null when it can't be found or read (not shared with the role).
    /// </summary>
    /// <param name="visible">
    /// The trainees the caller may see - other trainees' documents are not built, and
    /// committee minutes list only the cases and actions of these trainees (actions on
    /// no trainee are left out too). Null for the roles that see it all
    /// </param>
    public static async Task<XtraReport?> BuildDocumentAsync(
        HumanResourceDbContext db,
        DevelopmentDocumentKind kind,
        int id,
        HashSet<int>? visible,
        ReportBrand brand)
    {
        // These four whole-table reads happen before the kind is known, so even a call that ends
        // in null pays for them. They give the Person, Position and Lookup helpers and the
        // department fields their name lookups. A position is shown as number and title joined by
        // " - ", so number 7 with title Clerk reads "7 - Clerk".
        Dictionary<int, string> people = await db.Employees.AsNoTracking().ToDictionaryAsync(e => e.Id, e => e.Name);
        Dictionary<int, string> positions = await db.Positions.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => $"{p.PositionNo} - {p.Title}");
        Dictionary<int, string> lookups = await db.DevelopmentLookups.AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Name);
        Dictionary<int, string> departments = await db.Departments.AsNoTracking()
            .ToDictionaryAsync(d => d.Id, d => d.Name);

        // Each case loads its own record read-only, checks visibility and returns the built
        // report. A kind with no case falls to default and yields null.
        switch (kind)
        {
            case DevelopmentDocumentKind.Plan:
            {
                // The includes bring in the trainee's employee row, for the serial number and
                // department, and each milestone's definition, for its code and name, so no
                // further queries are needed while the rows are built.
                DevelopmentPlan? plan = await db.DevelopmentPlans.AsNoTracking()
                    .Include(p => p.Trainee).ThenInclude(t => t!.Employee)
                    .Include(p => p.Milestones).ThenInclude(m => m.Milestone)
                    .FirstOrDefaultAsync(p => p.Id == id);
                // A plan that exists but belongs to a trainee outside the visible set returns the
                // same null as a missing plan. The caller therefore cannot tell the two apart.
                if (plan == null || !Visible(plan.TraineeId)) return null;
                // The null-forgiving operator assumes every plan has its trainee loaded. The
                // fields below read it without further checks.
                Trainee trainee = plan.Trainee!;
                // Rows follow the milestone Sequence, not load order. Percentages use the 0.##
                // format, so 40 prints "40%" and 12.5 prints "12.5%". The six cells line up with
                // columns A to F below, and the last cell stays blank unless the milestone is
                // complete.
                List<LineRow> rows = plan.Milestones.OrderBy(m => m.Sequence).Select(m => new LineRow(
                    $"{m.Sequence}",
                    $"{m.Milestone?.Code} - {m.Milestone?.Name}",
                    $"{m.TargetPercent:0.##}%",
                    $"{Day(m.StartDate)} - {Day(m.EndDate)}",
                    $"{m.AchievedPercent:0.##}%",
                    m.IsComplete ? "Complete" : "")).ToList();
                // The approval field shows "Not started" when there is no approval step and also
                // when DevelopmentText.Text returns null for the step. The download name joins the
                // plan serial and the trainee name with an underscore.
                return Report("Development plan",
                    $"{plan.SerialNumber} - {trainee.Name}",
                [
                    new ReportField("Trainee", $"{trainee.Name} ({trainee.Employee?.SerialNumber})"),
                    new ReportField("Track", Lookup(trainee.TrackId)),
                    new ReportField("Current position", Position(trainee.CurrentPositionId)),
                    new ReportField("Target position", Position(trainee.TargetPositionId)),
                    new ReportField("Plan type", Label(plan.PlanType)),
                    new ReportField("Department",
                        trainee.Employee?.DepartmentId is int d ? departments.GetValueOrDefault(d) : ""),
                    new ReportField("Start", Day(plan.StartDate)),
                    new ReportField("Finish", Day(plan.FinishDate)),
                    new ReportField("Supervisor", Person(trainee.SupervisorId)),
                    new ReportField("Coach", Person(trainee.CoachId)),
                    new ReportField("L&D officer", Person(trainee.LdOfficerId)),
                    new ReportField("HR development", Person(trainee.HrDevelopmentId)),
                    new ReportField("Approval",
                        (plan.ApprovalStep is { } step ? DevelopmentText.Text(step) : null) ?? "Not started"),
                    new ReportField("Redesignation required", plan.RedesignationRequired ? "Yes" : "No")
                ],
                [
                    new ReportSection("Notes", plan.Notes),
                    new ReportSection("Signatures",
                        "Trainee: ____________________     Supervisor: ____________________     L&D: ____________________")
                ],
                "Milestones",
                [
                    new ReportColumn("A", "#", 0.4f),
                    new ReportColumn("B", "Milestone", 4),
                    new ReportColumn("C", "Target", 0.9f, Right: true),
                    new ReportColumn("D", "Period", 2.2f),
                    new ReportColumn("E", "Achieved", 0.9f, Right: true),
                    new ReportColumn("F", "", 1)
                ], rows, $"{plan.SerialNumber}_{trainee.Name}");
            }

            case DevelopmentDocumentKind.Progress:
            {
                // The milestone table is taken from the linked plan, so it prints each milestone's
                // achieved percentage as stored on the plan when the report is built.
                ProgressReport? review = await db.ProgressReports.AsNoTracking()
                    .Include(r => r.Trainee).ThenInclude(t => t!.Employee)
                    .Include(r => r.DevelopmentPlan).ThenInclude(p => p!.Milestones).ThenInclude(m => m.Milestone)
                    .FirstOrDefaultAsync(r => r.Id == id);
                // Visibility is judged by the progress report's own TraineeId, not by the plan's
                // trainee.
                if (review == null || !Visible(review.TraineeId)) return null;
                Trainee trainee = review.Trainee!;
                // The linked plan is assumed to be loaded. A progress report without one would
                // fail when the milestones are read.
                DevelopmentPlan plan = review.DevelopmentPlan!;
                // Only five cells carry data here. The sixth is always empty and matches the
                // 0.1-wide column F, which keeps the table at the six columns the other tables
                // use.
                List<LineRow> rows = plan.Milestones.OrderBy(m => m.Sequence).Select(m => new LineRow(
                    $"{m.Sequence}",
                    $"{m.Milestone?.Code} - {m.Milestone?.Name}",
                    $"{m.TargetPercent:0.##}%",
                    $"{m.AchievedPercent:0.##}%",
                    m.IsComplete ? "Complete" : "",
                    "")).ToList();
                // A NotRated rating is written out as "Not rated", and every other rating goes
                // through Label.
                return Report("Progress report",
                    $"{review.SerialNumber} - {trainee.Name} - report {review.ReportNo} on plan {plan.SerialNumber}",
                [
                    new ReportField("Trainee", $"{trainee.Name} ({trainee.Employee?.SerialNumber})"),
                    new ReportField("Plan", $"{plan.SerialNumber} ({Label(plan.PlanType)})"),
                    new ReportField("Period", $"{Day(review.PeriodStart)} - {Day(review.DueDate)}"),
                    new ReportField("Supervisor", Person(trainee.SupervisorId)),
                    new ReportField("Sent", Day(review.SentOn)),
                    new ReportField("Received", Day(review.ReceivedOn)),
                    new ReportField("Overall rating", review.Rating == Rating.NotRated ? "Not rated" : Label(review.Rating)),
                    new ReportField("Achieved this period", $"{review.AchievedPercent:0.##}%"),
                    new ReportField("Promotion required", review.PromotionRequired ? "Yes" : "No"),
                    new ReportField("Review meeting required", review.MeetingRequired ? "Yes" : "No")
                ],
                [
                    new ReportSection("Supervisor's comments", review.SupervisorComments),
                    new ReportSection("Department's comments", review.DepartmentComments),
                    new ReportSection("HR comments", review.HrComments)
                ],
                "Milestones of the plan",
                [
                    new ReportColumn("A", "#", 0.4f),
                    new ReportColumn("B", "Milestone", 4),
                    new ReportColumn("C", "Target", 1, Right: true),
                    new ReportColumn("D", "Achieved", 1, Right: true),
                    new ReportColumn("E", "", 1),
                    new ReportColumn("F", "", 0.1f)
                ], rows, $"{review.SerialNumber}_{trainee.Name}");
            }

            case DevelopmentDocumentKind.Review:
            {
                // Only the trainee, the employee row and the linked progress report are included.
                // This document has no table.
                ReviewMeeting? review = await db.ReviewMeetings.AsNoTracking()
                    .Include(m => m.Trainee).ThenInclude(t => t!.Employee)
                    .Include(m => m.ProgressReport)
                    .FirstOrDefaultAsync(m => m.Id == id);
                // As with the other kinds, a hidden trainee gives null rather than a partial
                // document.
                if (review == null || !Visible(review.TraineeId)) return null;
                Trainee trainee = review.Trainee!;
                // The three nulls after the sections mean no table heading, columns or rows.
                // Report turns the missing columns into an empty list.
                return Report("Development review meeting", $"{review.SerialNumber} - {trainee.Name}",
                [
                    new ReportField("Trainee", $"{trainee.Name} ({trainee.Employee?.SerialNumber})"),
                    new ReportField("Category", Lookup(review.CategoryId)),
                    new ReportField("Meeting date", Day(review.MeetingDate)),
                    new ReportField("Review by", Day(review.ReviewDate)),
                    new ReportField("Progress report", review.ProgressReport?.SerialNumber),
                    new ReportField("Held", review.Held ? "Yes" : "No"),
                    new ReportField("Coach", Person(trainee.CoachId)),
                    new ReportField("Supervisor", Person(trainee.SupervisorId))
                ],
                [
                    new ReportSection("Agenda", review.Agenda),
                    new ReportSection("Coach's assessment", review.CoachAssessment),
                    new ReportSection("Expectation", review.Expectation),
                    new ReportSection("Note to file", review.Notes)
                ],
                null, null, null, $"{review.SerialNumber}_{trainee.Name}");
            }

            case DevelopmentDocumentKind.Committee:
            {
                // The minutes cover many trainees, so the meeting itself is only checked for
                // existence. Visibility is applied to each case and action below.
                CommitteeMeeting? meeting = await db.CommitteeMeetings.AsNoTracking()
                    .Include(m => m.Cases).ThenInclude(c => c.Trainee).ThenInclude(t => t!.Employee)
                    .Include(m => m.Cases).ThenInclude(c => c.ProgressReport)
                    .FirstOrDefaultAsync(m => m.Id == id);
                if (meeting == null) return null;
                // Actions are loaded in their own query, filtered to this meeting and, when a
                // visible set is given, to its trainees. Sorting by Id keeps the printed numbering
                // the same on every print.
                List<CommitteeAction> actions = await db.CommitteeActions.AsNoTracking()
                    .Include(a => a.Trainee).ThenInclude(t => t!.Employee)
                    .Include(a => a.AssignedTo)
                    .Include(a => a.Status)
                    .Where(a => a.CommitteeMeetingId == id && (visible == null || visible.Contains(a.TraineeId)))
                    .OrderBy(a => a.Id).ToListAsync();
                // Cases of hidden trainees are dropped before the rows are built. Stage prints its
                // enum name and BeCount prints as a plain number. The sixth cell is blank to match
                // the narrow filler column.
                List<LineRow> rows = meeting.Cases.Where(c => Visible(c.TraineeId)).Select(c => new LineRow(
                    c.Trainee?.Employee?.Name ?? "",
                    c.ProgressReport?.SerialNumber ?? "",
                    c.Stage.ToString(),
                    $"{c.BeCount}",
                    c.Outcome ?? "",
                    "")).ToList();
                // Each item is numbered from 1 and separated from the next by a blank line. Only
                // items of kind Action get an indented second line with the assignee, due date and
                // status, each falling back to "-" or an empty date. ", to follow up" is appended
                // when FollowUp is set. For example, a second item that is an action prints "2.
                // [Action] name: description", then the assignment line.
                string actionText = string.Join(Environment.NewLine + Environment.NewLine,
                    actions.Select((a, i) => $"{i + 1}. [{a.Kind}] {a.Trainee?.Employee?.Name}: {a.Description}"
                        + (a.Kind == CommitteeItemKind.Action
                            ? $"{Environment.NewLine}   Assigned to {a.AssignedTo?.Name ?? "-"}, due {Day(a.DueDate)}, status {a.Status?.Name ?? "-"}{(a.FollowUp ? ", to follow up" : "")}"
                            : "")));
                // Attendee ids that Person cannot resolve come back as empty strings. They are
                // removed before joining, so the list has no empty gaps between commas.
                string attendees = string.Join(", ", meeting.Attendees.Select(a => Person(a)).Where(n => n.Length > 0));
                // The time field stays empty when FromTime is null. The colon is escaped because a
                // TimeSpan custom format rejects a bare colon. When only ToTime is null, the field
                // ends in " - " with nothing after it.
                return Report("BE committee - minutes of meeting",
                    $"{meeting.SerialNumber} - {Day(meeting.MeetingDate)}",
                [
                    new ReportField("Meeting ref", meeting.SerialNumber),
                    new ReportField("Date", Day(meeting.MeetingDate)),
                    new ReportField("Time", meeting.FromTime == null
                        ? "" : $"{meeting.FromTime:hh\\:mm} - {meeting.ToTime:hh\\:mm}"),
                    new ReportField("Venue", meeting.Venue),
                    new ReportField("Next meeting", Day(meeting.NextMeetingDate)),
                    new ReportField("Attendees", attendees)
                ],
                [
                    new ReportSection("Actions and decisions", actionText),
                    new ReportSection("Notes", meeting.Notes)
                ],
                "Cases taken up",
                [
                    new ReportColumn("A", "Trainee", 2.4f),
                    new ReportColumn("B", "Report", 1),
                    new ReportColumn("C", "Stage", 1.1f),
                    new ReportColumn("D", "BE reports", 0.9f, Right: true),
                    new ReportColumn("E", "Outcome", 3.6f),
                    new ReportColumn("F", "", 0.1f)
                ], rows, $"{meeting.SerialNumber}_Minutes");
            }

            case DevelopmentDocumentKind.Promotion:
            {
                // The plan and progress report are included only to print their serial numbers.
                // The positions and grades are read through the preloaded dictionaries.
                Promotion? promotion = await db.Promotions.AsNoTracking()
                    .Include(x => x.Trainee).ThenInclude(t => t!.Employee)
                    .Include(x => x.DevelopmentPlan)
                    .Include(x => x.ProgressReport)
                    .FirstOrDefaultAsync(x => x.Id == id);
                // The status field joins Label of the status with the status date in parentheses.
                if (promotion == null || !Visible(promotion.TraineeId)) return null;
                Trainee trainee = promotion.Trainee!;
                // A Confirmation kind gets the confirmation title, and every other kind is titled
                // as a promotion form. The Type field prints the raw enum name.
                return Report(
                    promotion.Kind == PromotionKind.Confirmation ? "Confirmation of position" : "Promotion form",
                    $"{promotion.SerialNumber} - {trainee.Name}",
                [
                    new ReportField("Trainee", $"{trainee.Name} ({trainee.Employee?.SerialNumber})"),
                    new ReportField("Type", $"{promotion.Kind}"),
                    new ReportField("Status", $"{Label(promotion.Status)} ({Day(promotion.StatusDate)})"),
                    new ReportField("Development plan", promotion.DevelopmentPlan?.SerialNumber),
                    new ReportField("Current position", Position(promotion.CurrentPositionId)),
                    new ReportField("Proposed position", Position(promotion.ProposedPositionId)),
                    new ReportField("Current grade", Lookup(promotion.CurrentGradeId)),
                    new ReportField("Proposed grade", Lookup(promotion.ProposedGradeId)),
                    new ReportField("Progress report", promotion.ProgressReport?.SerialNumber)
                ],
                [
                    new ReportSection("Justification", promotion.Justification),
                    new ReportSection("Recommendation", promotion.Recommendation),
                    new ReportSection("Endorsement", promotion.Endorsement),
                    new ReportSection("Signatures", "Department head: ____________________     HR: ____________________     Approved: ____________________")
                ],
                null, null, null, $"{promotion.SerialNumber}_{trainee.Name}");
            }

            case DevelopmentDocumentKind.Redesignation:
            {
                // Only the trainee and employee are included. The new positions, department,
                // supervisor and track are all read through the preloaded dictionaries.
                Redesignation? redesignation = await db.Redesignations.AsNoTracking()
                    .Include(x => x.Trainee).ThenInclude(t => t!.Employee)
                    .FirstOrDefaultAsync(x => x.Id == id);
                // As elsewhere, a redesignation of a hidden trainee gives null.
                if (redesignation == null || !Visible(redesignation.TraineeId)) return null;
                Trainee trainee = redesignation.Trainee!;
                // Trim tidies the memo field when either half is empty, so an unresolved memo type
                // with reference M-4 prints "M-4" rather than " M-4". The Before section prints
                // PreviousValues exactly as stored.
                return Report("Redesignation", $"{redesignation.SerialNumber} - {trainee.Name}",
                [
                    new ReportField("Trainee", $"{trainee.Name} ({trainee.Employee?.SerialNumber})"),
                    new ReportField("Memo", $"{Lookup(redesignation.MemoTypeId)} {redesignation.MemoRef}".Trim()),
                    new ReportField("Memo date", Day(redesignation.MemoDate)),
                    new ReportField("With effect from", Day(redesignation.EffectiveDate)),
                    new ReportField("Status", Label(redesignation.Status)),
                    new ReportField("New current position", Position(redesignation.NewCurrentPositionId)),
                    new ReportField("New target position", Position(redesignation.NewTargetPositionId)),
                    new ReportField("New department",
                        redesignation.NewDepartmentId is int d ? departments.GetValueOrDefault(d) : ""),
                    new ReportField("New supervisor", Person(redesignation.NewSupervisorId)),
                    new ReportField("New track", Lookup(redesignation.NewTrackId))
                ],
                [
                    new ReportSection("Before", redesignation.PreviousValues),
                    new ReportSection("Notes", redesignation.Notes)
                ],
                null, null, null, $"{redesignation.SerialNumber}_{trainee.Name}");
            }

            // An unknown kind gives null, the same result as a missing record.
            default:
                return null;
        }

        // A null set means no restriction, so every trainee passes. Otherwise only listed trainee
        // ids pass.
        bool Visible(int traineeId) => visible == null || visible.Contains(traineeId);

        // A null id and an id with no matching employee both give an empty string, never null.
        // This lets the attendee filter rely on Length.
        string Person(int? personId) => personId is int p ? people.GetValueOrDefault(p, "") : "";

        // Position follows the same rule: a null or unknown id gives an empty string.
        string Position(int? positionId) => positionId is int p ? positions.GetValueOrDefault(p, "") : "";

        // Lookup also gives an empty string for a null or unknown id. It serves tracks,
        // categories, grades and memo types alike.
        string Lookup(int? lookupId) => lookupId is int l ? lookups.GetValueOrDefault(l, "") : "";

        // The document under the letterhead: its fields, an optional table and the headed sections.
        XtraReport Report(string title, string subtitle, IReadOnlyList<ReportField> fields, IReadOnlyList<ReportSection> sections,
            string? heading, IReadOnlyList<ReportColumn>? columns, List<LineRow>? rows, string displayName) =>
            DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options
            {
                Organisation = brand.Organisation, Tagline = brand.AddressAndContact, BrandColor = brand.BrandColor,
                BandPicturePath = brand.BandPicturePath, Title = title, Subtitle = subtitle, Fields = fields, Sections = sections,
                TableHeading = heading, Columns = columns ?? [], Rows = rows, DisplayName = displayName
            });
    }
}
