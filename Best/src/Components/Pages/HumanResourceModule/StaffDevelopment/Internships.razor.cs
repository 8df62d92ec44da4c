/*
 * Lists, edits and exports internship records by filling in the hooks of a shared entry page base.
 * After loading, it fetches trainee pick options. Saves whose end date precedes the start date are
 * rejected. Searches run a LIKE pattern over the serial, organisation, area and trainee name. Rows
 * are scoped by trainee id and put newest first. Clone copies the stored fields, and Fingerprint
 * joins the editable ones into one string.
 */
using System.Linq;
using System.Linq.Expressions;
using HumanResource.Models;
using HumanResource.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>Internships: trainee, host organisation and the area they cover.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/internships")]
public partial class Internships : DevelopmentEntryPage<Internship>
{
    /// <summary>Who does the placement.</summary>
    private List<PickItem> trainees = [];

    protected override string SequenceKey => "Internship";
    protected override string SerialPrefix => "IN";
    protected override string EntityLabel => "internship";

    protected override string? DisplayName(Internship entity) => entity.Organisation;

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
        => trainees = await TraineePicksAsync(context);

    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // The check runs only when both dates are set, so a missing date passes, and equal dates
        // pass too.
        if (Entity.StartDate.HasValue
            && Entity.EndDate.HasValue
            && Entity.EndDate < Entity.StartDate)
        {
            ShowError("The To date is before the From date.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    protected override IQueryable<Internship> ApplySearch(IQueryable<Internship> query, string text)
    {
        var pattern = LikePattern(text);
        // One pattern is tried against every column, and a match in any one keeps the row; the
        // trainee name is reached through navigation inside the query.
        return query.Where(i => EF.Functions.Like(i.SerialNumber, pattern)
            || EF.Functions.Like(i.Organisation, pattern)
            || EF.Functions.Like(i.Area, pattern)
            || EF.Functions.Like(i.Trainee.Employee.Name, pattern));
    }

    protected override IQueryable<Internship> Query(HumanResourceDbContext context)
        => InScope(context.Internships.Include(i => i.Trainee).ThenInclude(t => t.Employee), i => i.TraineeId)
            .OrderByDescending(i => i.CreatedUtc)
            .ThenByDescending(i => i.Id);

    /// <summary>
    /// Only the TraineeId key is copied; the Trainee navigation is not.
    /// </summary>
    protected override Internship Clone(Internship i) => new()
    {
        Id = i.Id,
        SerialNumber = i.SerialNumber,
        CreatedUtc = i.CreatedUtc,
        CreatedBy = i.CreatedBy,
        UpdatedUtc = i.UpdatedUtc,
        UpdatedBy = i.UpdatedBy,
        TraineeId = i.TraineeId,
        Organisation = i.Organisation,
        Area = i.Area,
        StartDate = i.StartDate,
        EndDate = i.EndDate,
        Status = i.Status,
        Notes = i.Notes
    };

    /// <summary>
    /// Dates use the round-trip "o" format, and null entries join as empty text. The serial and
    /// audit fields are left out, so they never change the result.
    /// </summary>
    protected override string Fingerprint(Internship e) => string.Join("|", [
        e.TraineeId,
        e.Organisation,
        e.Area,
        e.StartDate?.ToString("o"),
        e.EndDate?.ToString("o"),
        e.Status,
        e.Notes]);

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Record No", e => e.SerialNumber),
        Col("Trainee", e => e.Trainee?.Employee?.Name),
        Col("Organisation", e => e.Organisation),
        Col("Area", e => e.Area),
        Col("Status", e => EnumOption<ActivityStatus>.Label(e.Status)),
        Col("From", e => e.StartDate),
        Col("To", e => e.EndDate)
    ];

    /// <summary>
    /// Each pair holds a property name and the selector of its input element.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("TraineeId", "#internshipTraineeInput"),
        ("Organisation", "#internshipOrganisationInput"),
        ("Status", "#internshipStatusInput")
    ];
}
