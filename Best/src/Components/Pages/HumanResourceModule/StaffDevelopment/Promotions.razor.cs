using Best.Controls;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Human Resource › Staff Development › Promotions. A promotion records a
/// trainee's move to a proposed position and grade; once saved, the
/// development workflow takes it from there, and a completed confirmation
/// closes the development plan it belongs to.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/promotions")]
public partial class Promotions : DevelopmentEntryPage<HumanResource.Models.Promotion>
{
    private List<PickItem> trainees = [];
    private List<PickItem> plans = [];

	/// <summary>
	/// The progress report this promotion grew from - <c>?reportId=</c>. The
	/// report's trainee becomes this record's trainee.
	/// </summary>
	[SupplyParameterFromQuery(Name = "reportId")]
	public int? ReportIdFromQuery { get; set; }

	/// <summary>A promotion of one (possibly new) trainee - <c>?traineeId=</c>.</summary>
	[SupplyParameterFromQuery(Name = "traineeId")]
	public int? TraineeIdFromQuery { get; set; }

	private List<PickItem> reports = [];
    private List<PickItem> positions = [];
    private List<PickItem> grades = [];

	/// <summary>Backfilled once, when the page is reached from a report or a trainee.</summary>
	private bool prefilled;

    /// <summary>
    /// Pairs of model property and the input selector for each required field.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("TraineeId", "#promotionTraineeInput"),
        ("Kind", "#promotionKindInput"),
        ("Status", "#promotionStatusInput"),
    ];

    protected override string SequenceKey { get; } = "Promotion";
    protected override string SerialPrefix { get; } = "PM";
    protected override string EntityLabel { get; } = "promotion";

    /// <summary>
    /// Falls back to the serial number when the trainee is outside the loaded pick list, for
    /// example out of scope.
    /// </summary>
    protected override string DisplayName(HumanResource.Models.Promotion entity) =>
        trainees.FirstOrDefault(d => d.Id == entity.TraineeId)?.Display ?? entity.SerialNumber;

    /// <summary>
    /// New entries start as planned and dated today, so a switch straight to completed already
    /// passes the date check.
    /// </summary>
    protected override HumanResource.Models.Promotion CreateNew() => new() { Status = PromotionStatus.Initiated, StatusDate = Today };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        trainees = await TraineePicksAsync(context);
        positions = await DevelopmentPicks.PositionsAsync(context);
        grades = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.JobGrade);
        plans = await DevelopmentPicks.PlansAsync(context, VisibleTrainees, false);

		// Prefill happens once per page instance, only for a new entry with no trainee yet, so
		// reloading lookups never overwrites what the user typed or an edited record.
		if (!prefilled && !IsEditing && Entity.TraineeId == 0)
		{
			prefilled = true;

			// From a report the report's trainee and the report itself are taken over...
			if (ReportIdFromQuery is int reportId
				&& await context.ProgressReports.AsNoTracking().FirstOrDefaultAsync(r => r.Id == reportId) is { } report)
			{
				// An unknown report id falls through to the trainee branch; when both ids are
				// given and the report exists, the report's trainee wins over ?traineeId=.
				Entity.TraineeId = report.TraineeId;
				Entity.ProgressReportId = report.Id;
				await FillFromTraineeAsync(context);
			}
			// ...and from a trainee the form is prefilled from the trainee master.
			else if (TraineeIdFromQuery is int traineeId)
			{
				Entity.TraineeId = traineeId;
				await FillFromTraineeAsync(context);
			}
		}
		// Runs after the prefill so that a report or trainee taken from the query already narrows
		// the report list; with no trainee (id 0) the list is not narrowed to one trainee.
		reports = await DevelopmentPicks.ReportsAsync(context, VisibleTrainees, Entity.TraineeId != 0 ? Entity.TraineeId : null);
    }

	/// <summary>
	/// A trainee was chosen: the list of reports is this trainee's, and a new
	/// entry inherits that trainee's plan, positions and grades from the
	/// master record. An entry being edited keeps its fields.
	/// </summary>
	private async Task OnTraineePickedAsync()
	{
		using var context = await DbFactory.CreateDbContextAsync();
		// An edited record keeps its stored plan, positions and grades; only the report list
		// follows the newly picked trainee.
		if (!IsEditing)
			await FillFromTraineeAsync(context);
		reports = await DevelopmentPicks.ReportsAsync(context, VisibleTrainees, Entity.TraineeId != 0 ? Entity.TraineeId : null);
	}

	/// <summary>
	/// Copies a trainee's current state - the active development plan, current
	/// position and job grade - from the trainee master; the proposed position
	/// and grade are taken from the trainee's target position only when the
	/// form does not already carry them.
	/// </summary>
	private async Task FillFromTraineeAsync(HumanResourceDbContext context)
	{
		var trainee = await context.Trainees.AsNoTracking()
			.Include(t => t.CurrentPosition).Include(t => t.TargetPosition)
			.FirstOrDefaultAsync(t => t.Id == Entity.TraineeId);
		if (trainee is null)
			return;

		// Only the first active plan is taken; with none, the plan is cleared to null rather than
		// left from a previously picked trainee.
		Entity.DevelopmentPlanId = await context.DevelopmentPlans.AsNoTracking()
			.Where(p => p.TraineeId == trainee.Id && p.IsActive)
			.Select(p => (int?)p.Id).FirstOrDefaultAsync();
		Entity.CurrentPositionId = trainee.CurrentPositionId;
		Entity.CurrentGradeId = trainee.CurrentPosition?.JobGradeId;
		// Proposed values are only filled when empty, so a proposal already on the form survives
		// picking the trainee again; current values are always overwritten from the master.
		Entity.ProposedPositionId ??= trainee.TargetPositionId;
		Entity.ProposedGradeId ??= trainee.TargetPosition?.JobGradeId;
	}

	/// <summary>
	/// A completed promotion needs its date, a completed confirmation needs the
	/// development plan it closes, and a linked progress report must be the
	/// same trainee's.
	/// </summary>
	protected override async Task<bool> ValidateBeforeSaveAsync()
	{
		if (Entity.Status == PromotionStatus.Completed && Entity.StatusDate is null)
		{
			ShowError("Give the date the promotion was completed.");
			return false;
		}
		// Checked before the report lookup so the cheap in-memory rules fail without opening a
		// context.
		if (Entity.Kind == PromotionKind.Confirmation && Entity.Status == PromotionStatus.Completed && Entity.DevelopmentPlanId is null)
		{
			ShowError("A confirmation closes a development plan - pick the plan.");
			return false;
		}
		using var context = await DbFactory.CreateDbContextAsync();
		// A report that no longer exists yields trainee 0, which differs from any picked trainee
		// and is reported as another trainee's.
		if (Entity.ProgressReportId is int reportId && await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(context.ProgressReports.AsNoTracking().Where(r => r.Id == reportId).Select(r => r.TraineeId)) != Entity.TraineeId)
		{
			ShowError("That progress report is another trainee's.");
			return false;
		}
		return true;
	}

    protected override async Task AfterSavedAsync(HumanResource.Models.Promotion entity, bool wasEditing)
    {
        using var context = await DbFactory.CreateDbContextAsync();
        // Uses its own context, separate from the one the save used.
        await DevelopmentWorkflow.AfterPromotionSavedAsync(context, entity);
    }

    protected override IQueryable<HumanResource.Models.Promotion> ApplySearch(IQueryable<HumanResource.Models.Promotion> query, string text)
    {
        var pattern = LikePattern(text);
        // The null-forgiving operators only quiet the compiler; the expression is translated to
        // SQL rather than run in memory.
        return query.Where(p => EF.Functions.Like(p.SerialNumber, pattern!) || EF.Functions.Like(p.Trainee!.Employee!.Name!, pattern!) || EF.Functions.Like(p.Justification!, pattern!));
    }

    /// <summary>
    /// Newest first; the id breaks ties between records created at the same instant so paging stays
    /// stable.
    /// </summary>
    protected override IQueryable<HumanResource.Models.Promotion> Query(HumanResourceDbContext context) =>
        InScope(context.Promotions.Include(p => p.Trainee).ThenInclude(t => t!.Employee).Include(p => p.ProposedPosition).Include(p => p.ProposedGrade).Include(p => p.DevelopmentPlan), p => p.TraineeId).OrderByDescending(p => p.CreatedUtc).ThenByDescending(p => p.Id);

    protected override HumanResource.Models.Promotion Clone(HumanResource.Models.Promotion p) => new()
    {
        Id = p.Id, SerialNumber = p.SerialNumber, CreatedUtc = p.CreatedUtc, CreatedBy = p.CreatedBy, UpdatedUtc = p.UpdatedUtc, UpdatedBy = p.UpdatedBy,
        TraineeId = p.TraineeId, DevelopmentPlanId = p.DevelopmentPlanId, ProgressReportId = p.ProgressReportId, Kind = p.Kind,
        CurrentPositionId = p.CurrentPositionId, ProposedPositionId = p.ProposedPositionId, CurrentGradeId = p.CurrentGradeId, ProposedGradeId = p.ProposedGradeId,
        Justification = p.Justification, Recommendation = p.Recommendation, Endorsement = p.Endorsement, Status = p.Status, StatusDate = p.StatusDate,
    };

    /// <summary>
    /// Every editable field except the serial number and audit fields; a field added to the entity
    /// but not here is not counted as a change. The date uses the round-trip format so it compares
    /// exactly.
    /// </summary>
    protected override string Fingerprint(HumanResource.Models.Promotion e) => string.Join('|', e.TraineeId, e.DevelopmentPlanId, e.ProgressReportId, e.Kind, e.CurrentPositionId, e.ProposedPositionId, e.CurrentGradeId, e.ProposedGradeId, e.Justification, e.Recommendation, e.Endorsement, e.Status, e.StatusDate?.ToString("o"));

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Promotion No", e => e.SerialNumber),
		Col("Trainee", e => e.Trainee?.Employee?.Name),
		Col("Type", e => e.Kind),
        Col("Proposed position", e => e.ProposedPosition?.Display),
        Col("Proposed grade", e => e.ProposedGrade?.Name),
        Col("Status", e => EnumOption<PromotionStatus>.Label(e.Status)),
        Col("Status date", e => e.StatusDate),
        Col("Plan", e => e.DevelopmentPlan?.SerialNumber),
        Col("Justification", e => e.Justification),
    ];
}
