using System;
using System.Linq;

namespace HumanResource.Reports.Development;

/// <summary>Document kinds for the per-development-report PDF/Excel downloads. Each kind
/// reuses the same data the on-screen grid shows, rendered through <see cref="DocumentWriter"/>.</summary>
public enum DevelopmentDocumentKind
{
    Plan = 0,
    /// <summary>
    /// Only Plan is pinned to 0; Progress through Redesignation take 1 to 5 by position, so new
    /// kinds belong at the end to keep existing codes stable.
    /// </summary>
    Progress,
    Review,
    Committee,
    Promotion,
    Redesignation,
}

/// <summary>
/// Only TraineesOnDevelopment is pinned to 1; every later kind takes the next code by position, so
/// adding a report in the middle renumbers all that follow it, and the section numbers in the
/// comments do not match these codes.
/// </summary>
public enum DevelopmentReportKind
{
    /// <summary>§1 — who's currently in development, with their track, line manager and
    /// relevant plan/promotion/committee dates. Default report on the Reports tab.</summary>
    TraineesOnDevelopment = 1,

    /// <summary>§2 — who reports to whom across the development trainee pool, with each
    /// line manager's position and grade.</summary>
    PositionReporting,

    /// <summary>§3 — every plan still sitting in Infohead but with <c>isUpload = 1</c>
    /// (uploaded, NOT YET signed) — drill-down rows ready for HR to chase.</summary>
    PlansAwaitingApproval,

    /// <summary>§4 — count of signed plan AND competency submissions per HR-approver per
    /// calendar month / financial year.</summary>
    PlanApprovalSummary,

    /// <summary>§5 — every progress report up to the reference date (drill-down),
    /// with IsSigned + computed "OUTSTANDING" = WorkDays − DaysCompleted per line, summed
    /// per report. Excludes progress against Infohead-stage plans (PT.SB = 1214) — those
    /// are covered proactively by <see cref="PlansAwaitingApproval"/> instead.</summary>
    ProgressReports,

    /// <summary>§6 — <c>EmpProgressDetail.Phase = 'Outstanding'</c> rows over each trainee's
    /// current Phase 1 + Phase 2 dossier plan — the pre-populated targets HR
    /// set when the plan was drafted, less what the trainee has actually progressed.
    /// Different from <see cref="ProgressReports"/>, which enumerates the progress reports
    /// the trainees themselves filed; this enumerates the pre-populated targets that
    /// drive those reports.</summary>
    OutstandingProgressReports,

    /// <summary>§7 — inner detail per trainee from §5: every <c>EmpProgressDetail</c> row on
    /// their progress reports, with <c>Phase = 'Outstanding'</c> · <c>Phase = 'Complex
    /// Behaviour'</c> distinguished, computed <c>OUTSTANDING = WorkDays − DaysCompleted</c>,
    /// and per-trainee <c>Outstanding</c>/<c>CB</c> totals — the metric HR uses to spot
    /// who's behind ahead of the Behaviour Journal.</summary>
    ProgressByTrainee,

    /// <summary>§7 — one row per review meeting, with the trainee and the opening date.</summary>
    ReviewMeetings,

    /// <summary>§8 — committee time entries, rolled up per meeting and action.</summary>
    CommitteeActionStatus,

    /// <summary>§9 — one row per behaviour-journal case with its current stage. Counts a
    /// hole only when <c>Discounted</c> is null (IsActive column) and the case was reached
    /// through a meaningful link (not 'New'/'Clock'/'Closed').</summary>
    BeCaseKpis,

    /// <summary>§10 — employees whose promotion is currently completed/endorsed in the
    /// window, with grade, track, and the start of the new posting.</summary>
    Promotions,

    /// <summary>§11 — employees whose confirmation of probation is completed within the
    /// filter window, with probation start/end and the gap between them.
    /// (Hub equivalent of legacy UPPER: employees confirmed in a month/year.)</summary>
    ConfirmedInPeriod,

    /// <summary>§12 — employees whose redesignation has been completed between two dates,
    /// with current and prospective designations and the letter-reference numbers.</summary>
    Redesignations,

    /// <summary>§11 — delegation periods in the window, with the manager who set them up.</summary>
    Delegations,

    /// <summary>§11A — staff academic qualifications over every employee.</summary>
    Qualifications,
}
