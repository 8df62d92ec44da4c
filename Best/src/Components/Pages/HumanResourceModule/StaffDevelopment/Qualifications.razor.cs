/*
 * Entry page for a trainee's qualifications, built on the shared development entry base that
 * supplies loading, saving, search, export and change tracking through the overrides here. On load
 * it fills the trainee and qualification-type pick lists, then the base queries records scoped by
 * trainee and ordered newest first. Before saving, a date-order check can veto the save, and the
 * fingerprint of editable fields lets the base tell real edits from audit-only changes. Clone
 * copies the scalar columns, so a copy carries foreign-key ids but no loaded navigation objects.
 */
using System.Linq;
using HumanResource.Models;
using HumanResource.Data;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Best.Controls;
using Best.Core.Entry;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>Qualifications: a trainee's academic qualification, its type from the development lookups, and its dates.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/qualifications")]
public partial class Qualifications : DevelopmentEntryPage<Qualification>
{
    /// <summary>Who holds the qualification.</summary>
    private List<PickItem> trainees = [];

    /// <summary>The qualification types of the development lookups.</summary>
    private List<PickItem> types = [];

    /// <summary>
    /// Identifies this record type to the base page: the serial sequence key and prefix come from
    /// DevelopmentSerials, and "qualification" is the label.
    /// </summary>
    protected override string SequenceKey => DevelopmentSerials.QualificationKey;
    protected override string SerialPrefix => DevelopmentSerials.QualificationPrefix;
    protected override string EntityLabel => "qualification";

    /// <summary>
    /// The title names a record; a null title gives no display name.
    /// </summary>
    protected override string? DisplayName(Qualification entity) => entity.Title;

    /// <summary>
    /// Loads both pick lists before the form is used; the type list is limited to the
    /// QualificationType kind of the development lookups.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        trainees = await TraineePicksAsync(context);
        types = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.QualificationType);
    }

    /// <summary>
    /// Returning false stops the save. For example, From on the 10th and To on the 5th fail, while
    /// equal dates pass because only a strictly earlier To date is rejected.
    /// </summary>
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Either date may be empty, and then no order check applies.
        if (Entity.StartDate.HasValue
            && Entity.EndDate.HasValue
            && Entity.EndDate < Entity.StartDate)
        {
            // The message uses the form's From and To captions, not the property names.
            ShowError("The To date is before the From date.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    /// <summary>
    /// One pattern is built from the search text and matched against five columns. A record is
    /// returned when any of them matches, including the type name and the trainee's employee name,
    /// which the query reaches through navigations.
    /// </summary>
    protected override IQueryable<Qualification> ApplySearch(IQueryable<Qualification> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(q => EF.Functions.Like(q.SerialNumber, pattern)
            || EF.Functions.Like(q.Title, pattern)
            || EF.Functions.Like(q.Institute, pattern)
            || EF.Functions.Like(q.QualificationType.Name, pattern)
            || EF.Functions.Like(q.Trainee.Employee.Name, pattern));
    }

    /// <summary>Newest first; the Id tiebreak keeps rows with equal CreatedUtc in a stable order.</summary>
    protected override IQueryable<Qualification> Query(HumanResourceDbContext context)
        => InScope(context.Qualifications.Include(q => q.Trainee).ThenInclude(t => t.Employee)
                .Include(q => q.QualificationType), q => q.TraineeId)
            .OrderByDescending(q => q.CreatedUtc)
            .ThenByDescending(q => q.Id);

    /// <summary>
    /// Navigations (Trainee, QualificationType) are not copied, so code that reads the clone's
    /// related names sees null until they are loaded again.
    /// </summary>
    protected override Qualification Clone(Qualification q) => new()
    {
        Id = q.Id,
        SerialNumber = q.SerialNumber,
        CreatedUtc = q.CreatedUtc,
        CreatedBy = q.CreatedBy,
        UpdatedUtc = q.UpdatedUtc,
        UpdatedBy = q.UpdatedBy,
        TraineeId = q.TraineeId,
        QualificationTypeId = q.QualificationTypeId,
        Title = q.Title,
        Institute = q.Institute,
        StartDate = q.StartDate,
        EndDate = q.EndDate,
        Status = q.Status,
        Notes = q.Notes
    };

    /// <summary>Every editable field; the audit fields and the serial never count as edits.</summary>
    protected override string Fingerprint(Qualification e) => string.Join("|", [
        e.TraineeId,
        e.QualificationTypeId,
        e.Title,
        e.Institute,
        e.StartDate?.ToString("o"),
        e.EndDate?.ToString("o"),
        e.Status,
        e.Notes]);

    /// <summary>
    /// Trainee and Type use null-conditional access, so a row whose navigations are not loaded
    /// exports empty cells rather than throwing; Status exports its EnumOption label, not the
    /// stored number.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Record No", e => e.SerialNumber),
        Col("Trainee", e => e.Trainee?.Employee?.Name),
        Col("Type", e => e.QualificationType?.Name),
        Col("Title", e => e.Title),
        Col("Institute", e => e.Institute),
        Col("Status", e => EnumOption<ActivityStatus>.Label(e.Status)),
        Col("From", e => e.StartDate),
        Col("To", e => e.EndDate)
    ];

    /// <summary>Each property with the input of its field in the markup.</summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("TraineeId", "#qualificationTraineeInput"),
        ("Title", "#qualificationTitleInput"),
        ("Status", "#qualificationStatusInput")
    ];
}
