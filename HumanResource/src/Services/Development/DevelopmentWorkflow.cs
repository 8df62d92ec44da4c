using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services.Development;

/// <summary>
/// Glue between the pieces of the development module. The calculations live in
/// <see cref="PlanProgress"/> and <see cref="BeCycle"/>.
/// </summary>
public static class DevelopmentWorkflow
{
    /// <summary>
    /// After a report is filed: recalculate the plan's milestone percentages from
    /// the plan's reports, then refresh the trainee's BE stage from all their reports.
    /// </summary>
    public static async Task AfterProgressSavedAsync(HumanResourceDbContext context,
        int planId, int traineeId)
    {
        var plan = await context.DevelopmentPlans.Include(p => p.Milestones)
            .FirstAsync(p => p.Id == planId);
        var planReports = await context.ProgressReports
            .Where(r => r.DevelopmentPlanId == planId).ToListAsync();

        // Milestones use only this plan's reports, while the BE cycle below uses all of the
        // trainee's reports across plans.
        PlanProgress.Recalculate(plan, planReports);

        BeCycle.Apply(await context.ProgressReports
            .Where(r => r.TraineeId == traineeId).ToListAsync());

        // One save persists both the plan and the report changes together.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Re-read the plan's approval trail and reflect the latest step on the plan header.
    /// </summary>
    public static async Task RefreshApprovalStepAsync(HumanResourceDbContext context, int planId)
    {
        var plan = await context.DevelopmentPlans.FirstAsync(p => p.Id == planId);
        // The latest step is chosen by date then Id; with no approvals the step becomes null.
        plan.ApprovalStep = await context.PlanApprovals.Where(s => s.DevelopmentPlanId == planId)
            .OrderByDescending(s => s.StepDate).ThenByDescending(s => s.Id)
            .Select(s => (PlanApprovalStep?)s.Step).FirstOrDefaultAsync();
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// After a promotion is saved: flag the progress report it came from, and -
    /// for a completed confirmation - stand the plan down and move the trainee
    /// into the confirmed position.
    /// </summary>
    public static async Task AfterPromotionSavedAsync(HumanResourceDbContext context,
        Promotion promotion)
    {
        // The report the promotion came from is flagged as promoted.
        if (promotion.ProgressReportId is int reportId &&
            await context.ProgressReports.FindAsync(reportId) is { } report)
        {
            report.IsPromoted = true;
        }

        if (promotion.Kind == PromotionKind.Confirmation &&
            promotion.Status == PromotionStatus.Completed &&
            promotion.StatusDate is DateTime confirmedOn)
        {
            // Only an active plan is closed, so an existing close date and reason are never
            // overwritten.
            if (promotion.DevelopmentPlanId is int planId &&
                await context.DevelopmentPlans.FindAsync(planId) is { IsActive: true } p)
            {
                p.IsActive = false;
                p.ClosedOn = confirmedOn;
                p.ClosedReason = "Confirmed (" + promotion.SerialNumber + ")";
            }

            // The trainee is moved only when a proposed position is given; otherwise the position
            // stays as it is.
            if (promotion.ProposedPositionId is int posId &&
                await context.Trainees.FindAsync(promotion.TraineeId) is { } trainee)
            {
                trainee.CurrentPositionId = posId;
            }
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Apply an HR-completed redesignation to the trainee/employee, once only.
    /// Only the new* values that are filled in are moved; the values they replace
    /// are kept on the redesignation.
    /// </summary>
    public static async Task ApplyRedesignationAsync(HumanResourceDbContext context, int redesignationId)
    {
        var redesignation = await context.Redesignations.FirstAsync(r => r.Id == redesignationId);
        // Applied guards against running twice; a second call returns without changing anything.
        if (redesignation.Applied || redesignation.Status != RedesignationStatus.CompletedByHR) return;

        var trainee = await context.Trainees.Include(t => t.Employee)
            .FirstAsync(t => t.Id == redesignation.TraineeId);

        // lookup names - the trail keeps names, not ids
        var positions = await context.Positions.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.PositionNo + " - " + p.Title);
        var lookups = await context.DevelopmentLookups.AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Name);
        var departments = await context.Departments.AsNoTracking()
            .ToDictionaryAsync(d => d.Id, d => d.Name);
        var employees = await context.Employees.AsNoTracking()
            .ToDictionaryAsync(e => e.Id, e => e.Name);

        var changes = new List<string>();

        if (redesignation.NewCurrentPositionId is int current)
        {
            // The old name is read before the id is overwritten; that is what lets the trail hold
            // the previous value.
            changes.Add("Current position: " + Name(positions, trainee.CurrentPositionId));
            trainee.CurrentPositionId = current;
        }
        if (redesignation.NewTargetPositionId is int target)
        {
            changes.Add("Target position: " + Name(positions, trainee.TargetPositionId));
            trainee.TargetPositionId = target;
        }
        // The department lives on the employee, so it is skipped when the trainee has no employee
        // record.
        if (redesignation.NewDepartmentId is int department && trainee.Employee is { } employee)
        {
            changes.Add("Department: " + Name(departments, employee.DepartmentId));
            employee.DepartmentId = department;
            employee.UpdatedUtc = DateTime.UtcNow;
        }
        if (redesignation.NewSupervisorId is int supervisor)
        {
            changes.Add("Supervisor: " + Name(employees, trainee.SupervisorId));
            trainee.SupervisorId = supervisor;
        }
        if (redesignation.NewTrackId is int track)
        {
            changes.Add("Track: " + Name(lookups, trainee.TrackId));
            trainee.TrackId = track;
        }

        trainee.UpdatedUtc = DateTime.UtcNow;

        // what they were, kept on the document so the trail survives the overwrite
        redesignation.PreviousValues = changes.Count == 0 ? "Nothing changed" : string.Join("; ", changes);
        redesignation.Applied = true;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Missing ids and ids with no matching row both appear as "-".
    /// </summary>
    internal static string Name(IReadOnlyDictionary<int, string> names, int? id) =>
        id is int i && names.TryGetValue(i, out var n) ? n : "-";

    /// <summary>
    /// Another delegation by the same supervisor over part of this one's
    /// dates - null when there isn't one.
    /// </summary>
    public static async Task<string?> DelegationClashAsync(HumanResourceDbContext context,
        Delegation delegation)
    {
        if (delegation.DateFrom is not DateTime from || delegation.DateTo is not DateTime to)
            return null;   // the dates are what the answer rests on

        // Ranges overlap when each starts on or before the other ends, so a delegation that shares
        // only a single day with this one still clashes.
        var serial = await context.Delegations.AsNoTracking()
            .Where(d => d.Id != delegation.Id &&
                d.FromEmployeeId == delegation.FromEmployeeId &&
                d.DateFrom <= to && d.DateTo >= from)
            .Select(d => d.SerialNumber).FirstOrDefaultAsync();

        // Only the first clash found is reported.
        return serial is null ? null : $"This supervisor already has delegation {serial} over part of those dates.";
    }
}
