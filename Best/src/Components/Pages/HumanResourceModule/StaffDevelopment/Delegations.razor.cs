/*
 * A page for creating and editing delegations, in which one person hands a chosen set of trainees
 * to another for a date range, built on the shared development entry page. This class supplies
 * that page's hooks: pick lists, defaults, validation, search, clone, fingerprint and export. When
 * an entity loads, the From person's trainees are fetched as a tick list, and each tick or untick
 * edits Entity.Lines directly. Saving first checks the dates, that at least one trainee is ticked,
 * and for a clash with other delegations. It then replaces the stored lines wholesale.
 */
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

[Authorize(Policy = "PageAccess")]
public partial class Delegations : DevelopmentEntryPage<Delegation>
{
    private static readonly (string Field, string SelectorId)[] ValidatedFields =
    {
        (nameof(Delegation.FromEmployeeId), "#delegationFromInput"),
        (nameof(Delegation.ToEmployeeId), "#delegationToInput")
    };

    private List<PickItem> supervisors = new();
    private List<PickItem> staff = new();
    /// <summary>
    /// The tick list for the current entity, rebuilt by LoadTheirTraineesAsync.
    /// </summary>
    private List<PickItem> theirTrainees = new();

    protected override string SequenceKey => "Delegation";
    protected override string SerialPrefix => "DG";
    protected override string EntityLabel => "delegation";

    /// <summary>
    /// Falls back to the serial number when the From person is not in the staff list.
    /// </summary>
    protected override string DisplayName(Delegation entity)
        => staff.FirstOrDefault(s => s.Id == entity.FromEmployeeId)?.Display ?? entity.SerialNumber;

    /// <summary>
    /// Counting both ends, Today plus 13 days spans 14 days: from the 1st, To is the 14th.
    /// </summary>
    protected override Delegation CreateNew() => new()
    {
        DateFrom = Today,
        DateTo = Today.AddDays(13) // a default fortnight
    };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Supervisors are anyone with at least one of the four role flags; staff is fetched with
        // no filter.
        supervisors = await DevelopmentPicks.PeopleAsync(context, r => r.IsSupervisor || r.IsCoach || r.IsLdOfficer || r.IsHrDevelopment);
        staff = await DevelopmentPicks.PeopleAsync(context);
    }

    /// <summary>
    /// The task is discarded, so the load finishes later and redraws the page through InvokeAsync.
    /// </summary>
    protected override void OnEntityLoaded() => _ = LoadTheirTraineesAsync();

    // The From supervisor's active trainees, plus any already on the delegation, as a
    // tick list; untick any; tick again to restore.
    private async Task LoadTheirTraineesAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // Trainees already on the delegation stay in the list even if they are no longer active or
        // under the From person. For example, a trainee ticked before their supervisor changed can
        // still be unticked.
        var onIt = Entity.Lines.Select(l => l.TraineeId).ToList();
        theirTrainees = await context.Trainees.AsNoTracking()
            .Where(d => (d.IsActive
                && (d.SupervisorId == Entity.FromEmployeeId || d.CoachId == Entity.FromEmployeeId))
                || onIt.Contains(d.Id))
            .OrderBy(d => d.Employee!.Name)
            .Select(d => new PickItem(d.Id, d.Employee!.Name + " (" + d.SerialNumber + ")")).ToListAsync();

        // A newly chosen From supervisor ticks all of their trainees by default; the
        // editor then unticks (or re-ticks) per delegation.
        if (!IsEditing)
            Entity.Lines = theirTrainees.Select(d => new DelegationLine { TraineeId = d.Id }).ToList();

        // InvokeAsync is used because this runs detached from the render call that started it.
        await InvokeAsync(StateHasChanged);
    }

    private void TickAll()
    {
        foreach (var trainee in theirTrainees)
            Tick(trainee.Id, true);
    }

    private bool IsTicked(int traineeId) => Entity.Lines.Any(l => l.TraineeId == traineeId);

    /// <summary>
    /// Ticking only adds a line when none exists, so a trainee never appears twice; unticking
    /// removes every line for that trainee.
    /// </summary>
    private void Tick(int traineeId, bool on)
    {
        if (on)
        {
            if (!IsTicked(traineeId))
                Entity.Lines.Add(new DelegationLine { TraineeId = traineeId });
        }
        else
        {
            Entity.Lines.RemoveAll(l => l.TraineeId == traineeId);
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Equal dates pass, so a one-day delegation is allowed; a missing date or a To date before
        // the From date fails.
        if (Entity.DateFrom == null || Entity.DateTo == null || Entity.DateTo < Entity.DateFrom)
        {
            ShowError("Give the dates - and the To date on or after the From date.");
            return false;
        }

        if (Entity.Lines.Count == 0)
        {
            ShowError("Tick at least one trainee to hand over.");
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // A non-null result is the clash message shown to the editor.
        var clash = await DevelopmentWorkflow.DelegationClashAsync(context, Entity);
        if (clash is not null)
        {
            ShowError(clash);
            return false;
        }

        return true;
    }

    protected override async Task UpdateAsync(HumanResourceDbContext context, Delegation entity)
    {
        // The stored lines are deleted and every current line is reset to Id 0 with this
        // delegation's Id. With store-generated keys, Update then tracks them as new rows to
        // insert, not as updates of the deleted ones.
        context.DelegationLines.RemoveRange(await context.DelegationLines
            .Where(l => l.DelegationId == entity.Id).ToListAsync());
        foreach (var line in entity.Lines)
        {
            line.Id = 0;
            line.DelegationId = entity.Id;
        }
        context.Update(entity);
    }

    protected override IQueryable<Delegation> ApplySearch(IQueryable<Delegation> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(d =>
            EF.Functions.Like(d.SerialNumber, pattern) ||
            EF.Functions.Like(d.FromEmployee.Name, pattern) ||
            EF.Functions.Like(d.ToEmployee.Name, pattern));
    }

    /// <summary>
    /// Newest first; Id breaks ties between equal creation times.
    /// </summary>
    protected override IQueryable<Delegation> Query(HumanResourceDbContext context)
        => context.Delegations
            .Include(d => d.FromEmployee).Include(d => d.ToEmployee).Include(d => d.Lines)
            .OrderByDescending(d => d.CreatedUtc).ThenByDescending(d => d.Id);

    /// <summary>
    /// Lines are copied into new objects, so ticking on the copy leaves the source's lines
    /// unchanged.
    /// </summary>
    protected override Delegation Clone(Delegation d) => new()
    {
        Id = d.Id,
        SerialNumber = d.SerialNumber,
        FromEmployeeId = d.FromEmployeeId,
        ToEmployeeId = d.ToEmployeeId,
        DateFrom = d.DateFrom,
        DateTo = d.DateTo,
        Notes = d.Notes,
        CreatedUtc = d.CreatedUtc,
        CreatedBy = d.CreatedBy,
        UpdatedUtc = d.UpdatedUtc,
        UpdatedBy = d.UpdatedBy,
        Lines = d.Lines.Select(l => new DelegationLine
        {
            Id = l.Id,
            DelegationId = l.DelegationId,
            TraineeId = l.TraineeId
        }).ToList()
    };

    /// <summary>
    /// Trainee Ids are sorted, so ticking 7 then 3 and ticking 3 then 7 both give "3,7". The serial
    /// number and audit fields are left out of the fingerprint.
    /// </summary>
    protected override string Fingerprint(Delegation e)
        => string.Join("|", e.FromEmployeeId, e.ToEmployeeId, e.DateFrom?.ToString("o"),
            e.DateTo?.ToString("o"), e.Notes,
            string.Join(",", e.Lines.Select(l => l.TraineeId).OrderBy(x => x)));

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Delegation No", e => e.SerialNumber),
        Col("From", e => e.FromEmployee?.Name),
        Col("To", e => e.ToEmployee?.Name),
        Col("From date", e => e.DateFrom),
        Col("To date", e => e.DateTo),
        Col("Trainees", e => e.Lines.Count),
        Col("Notes", e => e.Notes)
    ];
}
