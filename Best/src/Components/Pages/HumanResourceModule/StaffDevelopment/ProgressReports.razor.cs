using Microsoft.AspNetCore.Components;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// The progress reports of a development plan - one per cycle -
/// with their dates, rating and comments.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/progress-reports")]
public partial class ProgressReports
    : DevelopmentEntryPage<ProgressReport>
{
    /// <summary>
    /// A trainee passed in the query picks that trainee's active
    /// plan for a new report.
    /// </summary>
    [SupplyParameterFromQuery(Name = "traineeId")]
    public int? TraineeIdFromQuery { get; set; }

    protected override string SequenceKey => "ProgressReport";
    protected override string SerialPrefix => "PG";
    protected override string EntityLabel => "progress report";

    /// <summary>
    /// Ties the plan field to its input, so a failed check on the plan points the user to the plan
    /// picker.
    /// </summary>
    private static readonly (string Id, string Label)[] ValidatedFields =
    [
        (nameof(ProgressReport.DevelopmentPlanId), "#progressPlanInput")
    ];

    protected override string DisplayName( ProgressReport entity ) =>
        $"report {entity.ReportNo}";

    /// <summary>
    /// Action is the most urgent stage, information and surveillance a warning, cleared a closed case; any other
    /// stage is neutral.
    /// </summary>
    private static BadgeTone StageTone( BeStage stage ) => stage switch
    {
        BeStage.Action => BadgeTone.Danger,
        BeStage.Information or BeStage.Surveillance => BadgeTone.Warn,
        BeStage.Cleared => BadgeTone.Ok,
        _ => BadgeTone.Muted
    };

    /// <inheritdoc />
    protected override async Task OnLoadedAsync( HumanResourceDbContext context )
    {
        _plans = await DevelopmentPicks.PlansAsync(
            context, VisibleTrainees, openOnly: true );

        // Only a new report with no plan chosen yet is filled from the query; an edited report or
        // one already tied to a plan keeps its own.
        if ( TraineeIdFromQuery is { } traineeId
            && !IsEditing
            && Entity.DevelopmentPlanId == 0 )
        {
            // With no active plan for the trainee this stays 0, and numbering and dates are left
            // until a plan is picked.
            Entity.DevelopmentPlanId = await context.DevelopmentPlans
                .Where( p => p.TraineeId == traineeId && p.IsActive )
                .Select( p => p.Id )
                .FirstOrDefaultAsync();

            if ( Entity.DevelopmentPlanId != 0 )
                await NumberAndDateAsync( context );
        }
    }

    /// <summary>
    /// The number is the plan's next, and the period is worked
    /// out from the schedule - both follow the plan.
    /// </summary>
    private async Task OnPlanPickedAsync()
    {
        // An edited report keeps its number and period when its plan is changed; only a new report
        // is renumbered.
        if ( IsEditing || Entity.DevelopmentPlanId == 0 ) return;

        await using var context = await DbFactory.CreateDbContextAsync();
        await NumberAndDateAsync( context );
    }

    /// <summary>
    /// The report's number follows the plan, and its period the
    /// plan's schedule - both taken against the last report, so
    /// a plan already under way picks up where it is.
    /// </summary>
    private async Task NumberAndDateAsync( HumanResourceDbContext context )
    {
        var plan = await context.DevelopmentPlans
            .AsNoTracking()
            .FirstAsync( p => p.Id == Entity.DevelopmentPlanId );

        // AsNoTracking, as these rows are only read for the number and period and never saved from
        // this context.
        var last = await context.ProgressReports
            .AsNoTracking()
            .Where( r => r.DevelopmentPlanId == plan.Id )
            .OrderByDescending( r => r.ReportNo )
            .FirstOrDefaultAsync();

        Entity.TraineeId = plan.TraineeId;
        // Numbers run on from the highest in the plan, not from the count, e.g. reports 1, 2 and 4
        // give 5; a plan with no report starts at 1.
        Entity.ReportNo = (last?.ReportNo ?? 0) + 1;

        // The period comes from the plan's start and the last report, so a plan already under way
        // continues from where it stopped rather than from its start.
        var (from, due) = ProgressSchedule.Next(
            plan.StartDate, last, Today );

        Entity.PeriodStart = from;
        Entity.DueDate = due;
    }

    /// <inheritdoc />
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A report is only rated once it is in hand.

        if ( Entity.Rating != Rating.NotRated && Entity.ReceivedOn is null )
        {
            ShowError(
                "A report is rated once it is received - give the Received On date first." );
            return false;
        }

        // A completed report must carry a rating, and by the rule above a rating needs Received
        // On, so completing needs both.
        if ( Entity.CompletedOn is not null
            && Entity.Rating == Rating.NotRated )
        {
            ShowError( "Give the overall rating before completing the report." );
            return false;
        }

        // A report cannot come back before it went out.

        if ( Entity.SentOn is not null
            && Entity.ReceivedOn is not null
            && Entity.ReceivedOn < Entity.SentOn )
        {
            ShowError( "The report was received before it was sent." );
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();

        var plan = await context.DevelopmentPlans
            .AsNoTracking()
            .FirstOrDefaultAsync( p => p.Id == Entity.DevelopmentPlanId );

        if ( plan is null )
        {
            ShowError( "Pick the development plan." );
            return false;
        }

        // A closed plan still lets its existing reports be edited; only new ones are refused.
        if ( !plan.IsActive && !IsEditing )
        {
            ShowError(
                $"Plan {plan.SerialNumber} is closed ({plan.ClosedReason}) - no more reports are added to it." );
            return false;
        }

        // The trainee always follows the plan, so a report cannot name a trainee other than its
        // plan's.
        Entity.TraineeId = plan.TraineeId;

        // A number that is missing or already taken in the plan is
        // replaced by the plan's next - two people may open the
        // form together.

        if ( Entity.ReportNo < 1
            || await context.ProgressReports.AnyAsync( r =>
                r.DevelopmentPlanId == plan.Id
                && r.ReportNo == Entity.ReportNo
                && r.Id != Entity.Id ) )
        {
            // Another report of the plan may have taken this number since the form opened. Max
            // over the plan's other reports plus one; with none, the null max makes it 1, e.g.
            // reports 1, 2 and 4 give 5.
            Entity.ReportNo = await context.ProgressReports
                .Where( r => r.DevelopmentPlanId == plan.Id
                    && r.Id != Entity.Id )
                .MaxAsync( r => (int?)r.ReportNo ) + 1 ?? 1;
        }

        return true;
    }

    /// <summary>
    /// After each save the workflow runs again for the report's
    /// plan - and for the old plan when the report was moved.
    /// </summary>
    protected override async Task AfterSavedAsync(
        ProgressReport entity,
        bool wasEditing )
    {
        await using var context = await DbFactory.CreateDbContextAsync();

        await DevelopmentWorkflow.AfterProgressSavedAsync(
            context, entity.DevelopmentPlanId, entity.TraineeId );

        // A report moved to another plan leaves the old plan to be
        // worked out again.

        if ( wasEditing
            && Original is { } original
            && original.DevelopmentPlanId != entity.DevelopmentPlanId )
        {
            // Both plans are worked out again, the new one first, so the old plan no longer counts
            // the moved report.
            await DevelopmentWorkflow.AfterProgressSavedAsync(
                context, original.DevelopmentPlanId, original.TraineeId );
        }

        // A report taken up as a BE case goes to the committee; one
        // that asks for a promotion points to it.

        var current = await context.ProgressReports
            .AsNoTracking()
            .FirstAsync( r => r.Id == entity.Id );

        // A BE case takes the warning in place of the promotion notice; only one of the two is
        // shown.
        if ( current.BeStage == BeStage.Action )
        {
            ShowWarning(
                $"Report {current.SerialNumber} is the trainee's BE report no. {current.BeCount} - the case goes to the BE committee for action." );
        }
        else if ( current.PromotionRequired && !current.IsPromoted )
        {
            ShowInfo(
                $"Report {current.SerialNumber} completes a milestone - a promotion is due." );
        }
    }

    /// <inheritdoc />
    protected override async Task UpdateAsync(
        HumanResourceDbContext context,
        ProgressReport entity )
    {
        var current = await context.ProgressReports
            .FirstAsync( r => r.Id == entity.Id );

        // SetValues copies every field from the form's copy onto the tracked row, including the
        // workflow and committee fields reset just below.
        context.Entry( current ).CurrentValues.SetValues( entity );

        // The workflow's and the committee's fields are not typed
        // on the form - the values loaded with the report stay.

        current.PromotionRequired =
            Original?.PromotionRequired ?? current.PromotionRequired;
        // The form never edits these, so the copy taken at load is written back over whatever
        // SetValues brought in; with no Original the stored value stays.
        current.BeStage = Original?.BeStage ?? current.BeStage;
        current.BeCount = Original?.BeCount ?? current.BeCount;
        current.SurveillanceCount =
            Original?.SurveillanceCount ?? current.SurveillanceCount;
        current.CommitteeMeetingId =
            Original?.CommitteeMeetingId ?? current.CommitteeMeetingId;
        current.IsPromoted = Original?.IsPromoted ?? current.IsPromoted;
    }

    /// <inheritdoc />
    protected override IQueryable<ProgressReport> ApplySearch(
        IQueryable<ProgressReport> query,
        string text )
    {
        var pattern = LikePattern( text );

        // One pattern is matched against the report's serial, the trainee's name and the plan's
        // serial, so any one match finds the report.
        return query.Where( r =>
            EF.Functions.Like( r.SerialNumber, pattern )
            || EF.Functions.Like( r.Trainee.Employee.Name, pattern )
            || EF.Functions.Like( r.DevelopmentPlan.SerialNumber, pattern ) );
    }

    /// <inheritdoc />
    protected override IQueryable<ProgressReport> Query(
        HumanResourceDbContext context ) =>
        InScope( context.ProgressReports
                .Include( r => r.Trainee )
                .ThenInclude( t => t.Employee )
                .Include( r => r.DevelopmentPlan ),
                r => r.TraineeId )
            .OrderByDescending( r => r.CreatedUtc )
            .ThenByDescending( r => r.Id );

    /// <inheritdoc />
    protected override ProgressReport Clone( ProgressReport r ) =>
        new()
        {
            Id = r.Id,
            SerialNumber = r.SerialNumber,
            CreatedUtc = r.CreatedUtc,
            CreatedBy = r.CreatedBy,
            UpdatedUtc = r.UpdatedUtc,
            UpdatedBy = r.UpdatedBy,
            DevelopmentPlanId = r.DevelopmentPlanId,
            TraineeId = r.TraineeId,
            ReportNo = r.ReportNo,
            PeriodStart = r.PeriodStart,
            DueDate = r.DueDate,
            SentOn = r.SentOn,
            ReceivedOn = r.ReceivedOn,
            CompletedOn = r.CompletedOn,
            Rating = r.Rating,
            AchievedPercent = r.AchievedPercent,
            SupervisorComments = r.SupervisorComments,
            DepartmentComments = r.DepartmentComments,
            HrComments = r.HrComments,
            MeetingRequired = r.MeetingRequired,
            PromotionRequired = r.PromotionRequired,
            Escalation1On = r.Escalation1On,
            Escalation2On = r.Escalation2On,
            BeStage = r.BeStage,
            BeCount = r.BeCount,
            SurveillanceCount = r.SurveillanceCount,
            CommitteeMeetingId = r.CommitteeMeetingId,
            IsPromoted = r.IsPromoted
        };

    private List<PickItem> _plans = [];

    /// <inheritdoc />
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = [
        Col( "Report", e => e.SerialNumber ),
        Col( "Trainee", e => e.Trainee?.Employee?.Name ),
        Col( "Plan", e => e.DevelopmentPlan?.SerialNumber ),
        Col( "No", e => e.ReportNo ),
        Col( "Period from", e => e.PeriodStart ),
        Col( "Due", e => e.DueDate ),
        Col( "Sent", e => e.SentOn ),
        Col( "Received", e => e.ReceivedOn ),
        Col( "Completed", e => e.CompletedOn ),
        Col( "Rating", e => e.Rating.Short() ),
        Col( "Achieved %", e => e.AchievedPercent ),
        Col( "BE stage", e => e.BeStage ),
        Col( "Promotion required", e => e.PromotionRequired ),
        Col( "Meeting required", e => e.MeetingRequired )
    ];

    /// <summary>
    /// The fields the form can change, joined with '|'; dates in round-trip form so equal values
    /// give equal text. Workflow fields are left out, as the form never sets them.
    /// </summary>
    protected override string Fingerprint( ProgressReport e ) =>
        string.Join( '|',
            e.DevelopmentPlanId, e.ReportNo,
            e.PeriodStart?.ToString( "o" ), e.DueDate?.ToString( "o" ),
            e.SentOn?.ToString( "o" ), e.ReceivedOn?.ToString( "o" ),
            e.CompletedOn?.ToString( "o" ), e.Rating, e.AchievedPercent,
            e.SupervisorComments, e.DepartmentComments, e.HrComments,
            e.MeetingRequired,
            e.Escalation1On?.ToString( "o" ), e.Escalation2On?.ToString( "o" ) );
}
