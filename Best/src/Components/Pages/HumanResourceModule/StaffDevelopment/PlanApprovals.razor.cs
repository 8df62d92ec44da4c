/*
 * Records approval steps for staff development plans on top of a generic entry page that calls
 * these overrides for loading, querying, searching, copying, fingerprinting, exporting and
 * after-save work. Loading fills the plan pick list for the visible trainees, and queries are
 * scoped through each step's plan trainee. After every save the workflow service recomputes the
 * plan's stored approval step, so that value follows the step entries. Clone copies all columns,
 * while Fingerprint covers only the plan, step, dates and comments, not identity or audit fields.
 */
using Best.Core.Components;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

public partial class PlanApprovals : DevelopmentEntryPage<PlanApprovalEntry>
{
    protected override string SequenceKey => "PlanApproval";
    protected override string SerialPrefix => "PA";
    protected override string EntityLabel => "approval step";

    private List<PickItem> plans = new();
    /// <summary>
    /// Each pair ties a property name, taken with nameof so that renames stay in step, to the
    /// selector of its input element.
    /// </summary>
    private static readonly (string Field, string ControlSelector)[] ValidatedFields =
    {
        (nameof(PlanApprovalEntry.DevelopmentPlanId), "#approvalPlanInput"),
        (nameof(PlanApprovalEntry.Step), "#approvalStatusInput")
    };

    protected override string DisplayName(PlanApprovalEntry entity) => DevelopmentText.Text(entity.Step);
    /// <summary>
    /// New entries start dated today, and a step can then be suggested once a plan is picked.
    /// </summary>
    protected override PlanApprovalEntry CreateNew() => new() { StepDate = Today };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        plans = await DevelopmentPicks.PlansAsync(context, VisibleTrainees, true);
    }

    // A new plan approval step auto-suggests the next step in the workflow sequence — the
    // one after the latest the plan has reached. It suggests, never forces: the user can change it.
    private async Task SuggestNextStepAsync()
    {
        // An entry being edited keeps its stored step, and a plan id of 0 means no plan has been
        // chosen yet.
        if (IsEditing || Entity.DevelopmentPlanId == 0) return;
        await using var context = await DbFactory.CreateDbContextAsync();
        // The projected step is null both when the plan row is missing and when the plan has no
        // step, and both cases lead to InductionMeeting below.
        var latest = await context.DevelopmentPlans
            .Where(p => p.Id == Entity.DevelopmentPlanId)
            .Select(p => p.ApprovalStep)
            .FirstOrDefaultAsync();
        // Relies on the enum's numeric order: any step at or beyond Approved is taken as
        // final and kept as is, and every earlier step is followed by the value one higher.
        // Reordering or inserting enum members changes what gets suggested. A plan that has not
        // reached any step yet starts at InductionMeeting.
        Entity.Step = latest is null ? PlanApprovalStep.InductionMeeting
            : latest >= PlanApprovalStep.Approved ? latest!.Value          // Approved is the stop
            : (PlanApprovalStep)((int)latest.Value + 1);                             // the next step along
    }

    protected override async Task AfterSavedAsync(PlanApprovalEntry entity, bool wasEditing)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // The plan the entry now belongs to is refreshed first.
        await DevelopmentWorkflow.RefreshApprovalStepAsync(context, entity.DevelopmentPlanId);
        // If an edit moved the entry from plan 3 to plan 7, plan 7 is refreshed above and plan 3
        // here, because plan 3 has lost an entry.
        if (wasEditing && Original is not null && Original.DevelopmentPlanId != entity.DevelopmentPlanId)
            await DevelopmentWorkflow.RefreshApprovalStepAsync(context, Original.DevelopmentPlanId);
    }

    protected override IQueryable<PlanApprovalEntry> ApplySearch(IQueryable<PlanApprovalEntry> query, string text)
    {
        var pattern = LikePattern(text);
        // A row matches if any of the four columns is like the pattern, and a NULL comment in SQL
        // simply fails to match.
        return query.Where(s =>
            EF.Functions.Like(s.SerialNumber, pattern) ||
            EF.Functions.Like(s.DevelopmentPlan.SerialNumber, pattern) ||
            EF.Functions.Like(s.DevelopmentPlan.Trainee.Employee.Name, pattern) ||
            EF.Functions.Like(s.Comments!, pattern));
    }

    /// <summary>
    /// Rows are grouped by trainee id, highest first, with the newest entries first within each
    /// trainee. Id breaks ties between equal timestamps so the order stays stable.
    /// </summary>
    protected override IQueryable<PlanApprovalEntry> Query(HumanResourceDbContext context) =>
        InScope(context.PlanApprovals
            .Include(s => s.DevelopmentPlan)
                .ThenInclude(p => p.Trainee)
                    .ThenInclude(t => t.Employee), s => s.DevelopmentPlan!.TraineeId)
        .OrderByDescending(s => s.DevelopmentPlan.TraineeId).ThenByDescending(s => s.CreatedUtc).ThenByDescending(s => s.Id);

    protected override PlanApprovalEntry Clone(PlanApprovalEntry s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        DevelopmentPlanId = s.DevelopmentPlanId, Step = s.Step, StepDate = s.StepDate, SentOn = s.SentOn,
        ReceivedOn = s.ReceivedOn, Escalation1On = s.Escalation1On, Escalation2On = s.Escalation2On, Comments = s.Comments
    };

    /// <summary>
    /// The "o" round-trip format keeps full date precision, and string.Join writes a null as an
    /// empty segment, so "5|Approved||..." differs from a value that has a date.
    /// </summary>
    protected override string Fingerprint(PlanApprovalEntry e) => string.Join("|",
        e.DevelopmentPlanId, e.Step, e.StepDate?.ToString("o"), e.SentOn?.ToString("o"),
        e.ReceivedOn?.ToString("o"), e.Escalation1On?.ToString("o"), e.Escalation2On?.ToString("o"), e.Comments);

    /// <summary>
    /// The null-conditional paths give empty cells when a plan, trainee or employee is not loaded.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Entry No", e => e.SerialNumber),
        Col("Plan", e => e.DevelopmentPlan?.SerialNumber),
        Col("Trainee", e => e.DevelopmentPlan?.Trainee?.Employee?.Name),
        Col("Step", e => DevelopmentText.Text(e.Step)),
        Col("Date", e => e.StepDate),
        Col("Sent", e => e.SentOn),
        Col("Received", e => e.ReceivedOn),
        Col("1st escalation", e => e.Escalation1On),
        Col("2nd escalation", e => e.Escalation2On),
        Col("Comments", e => e.Comments),
    ];
}
