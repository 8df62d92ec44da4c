/*
 * A Blazor page, built on HrEntryPage, that keeps one attendance record per employee per day. On
 * load it reads the employees and, when the Contracting feature is on, the projects from a
 * separate ContractingDbContext. Before a save it stops on any AttendanceRules problem or on
 * another entry for the same employee and day. PrepareForSave then trims the date to midnight and
 * clears hours for leave. New entries sync their sessions before the base insert, while updates
 * drop the stored sessions and resync them. After a save that is not leave, a holiday on that date
 * shows a comp-off notice.
 */
using Best.Controls;
using Best.Core.Entry;
using Contracting;
using Contracting.Data;
using Contracting.Models;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Attendance entries - one register row per employee per day, with the Contracting project they
/// worked on optional (only when Contracting is on).
/// </summary>
[Route("/human-resource/attendance")]
[Authorize(Policy = "PageAccess")]
public partial class AttendanceEntries : HrEntryPage<Attendance>
{
    protected override string SequenceKey => "Attendance";
    protected override string SerialPrefix => "AT";
    protected override string EntityLabel => "attendance";

    /// <summary>
    /// The label falls back in order: the loaded Employee navigation, then the picker list by
    /// EmployeeId, then the date in short format.
    /// </summary>
    protected override string DisplayName(Attendance entity) =>
        entity.Employee?.Name ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name
        ?? entity.Date.ToString("d");

    /// <summary>The picker offers active employees - plus the one already on the entry, so old entries keep theirs.</summary>
    private IEnumerable<Employee> EmployeeChoices =>
        employees.Where(e => e.IsActive || e.Id == Entity.EmployeeId);

    private static readonly (string Field, string Id)[] ValidatedFields =
        [(nameof(Attendance.Hours), "#attendanceHoursInput")];

    [Inject] private IDbContextFactory<ContractingDbContext> ContractingFactory { get; set; } = default!;

    /// <summary>The employees the picker offers, loaded once.</summary>
    private List<Employee> employees = [];

    /// <summary>The projects the optional project picker offers - empty when Contracting is off.</summary>
    private List<Project> projects = [];

    /// <summary>
    /// The pattern matches a null service, so a missing ContractingFeature counts as on. Only a
    /// registered feature with Enabled false turns project loading off.
    /// </summary>
    private bool HasContracting => Services.GetService<ContractingFeature>() is not { Enabled: false };

    /// <summary>A project's display name by id, for the grid's Project column (null when unresolved).</summary>
    private string? ProjectName(int? id) => projects.FirstOrDefault(p => p.Id == id) is { } project
        ? project.Name
        : null;

    /// <summary>
    /// Present maps to Ok and HalfDay to Warn; OnLeave and any other status map to Muted.
    /// </summary>
    private static BadgeTone StatusTone(AttendanceStatus status) => status switch
    {
        AttendanceStatus.Present => BadgeTone.Ok,
        AttendanceStatus.HalfDay => BadgeTone.Warn,
        _ => BadgeTone.Muted
    };

    /// <summary>A fresh entry is for today - the person at the screen almost always means now.</summary>
    protected override Attendance CreateNew() => new() { Date = Today };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Ordered by SerialNumber and untracked, this list serves only for picking and name
        // lookups.
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber)
            .ToListAsync();

        if (HasContracting)
        {
            // The contracting context lives only for this block. When Contracting is off, projects
            // stays empty and ProjectName returns null for every id.
            await using var contracting = await ContractingFactory.CreateDbContextAsync();
            projects = await contracting.Projects.AsNoTracking().OrderBy(p => p.Name).ToListAsync();
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // All problem messages are joined with spaces into one error, and the save stops.
        if (AttendanceRules.Problems(Entity, Today) is { Count: > 0 } problems)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // The entry's own Id is excluded, so re-saving an edited entry does not collide with
        // itself. Comparing with Entity.Date.Date ignores any time part on the form.
        if (await context.Attendances.AsNoTracking()
                .Where(a => a.EmployeeId == Entity.EmployeeId && a.Date == Entity.Date.Date && a.Id != Entity.Id)
                .Select(a => a.SerialNumber).FirstOrDefaultAsync() is { } existing)
        {
            // If the employee is not in the loaded list, the message reads "This employee" instead
            // of a name.
            var who = employees.FirstOrDefault(e => e.Id == Entity.EmployeeId)?.Name ?? "This employee";
            ShowError($"{who} already has attendance for {Entity.Date:d} ({existing}) - open that entry to change it.");
            return false;
        }
        return true;
    }

    /// <summary>Marking an entry on leave means no hours on it - clear any the form left.</summary>
    protected override void PrepareForSave(Attendance entity)
    {
        base.PrepareForSave(entity);
        // The time part is dropped so that stored dates line up with the duplicate check's day
        // comparison.
        entity.Date = entity.Date.Date;

        if (entity.Status == AttendanceStatus.OnLeave)
            entity.Hours = null;
    }

    protected override Task SaveNewAsync(Attendance entity)
    {
        // Session rows are built on the entity before the base insert runs.
        entity.SyncSessions();
        return base.SaveNewAsync(entity);
    }

    protected override async Task AfterSavedAsync(Attendance entity, bool wasEditing)
    {
        // Leave entries never trigger the holiday check.
        if (entity.Status == AttendanceStatus.OnLeave)
        {
            return;
        }

        // Working a listed holiday earns comp-off.
        await using var context = await DbFactory.CreateDbContextAsync();
        // A HalfDay entry on a holiday reports half a comp-off day; any other non-leave status
        // reports one.
        if (await CompOffs.HolidayOnAsync(context, entity.Date) is { } holiday)
            ShowInfo($"{entity.Date:dd-MMM} is a holiday ({holiday.Name}) - working it earns " +
                     $"{(entity.Status == AttendanceStatus.HalfDay ? "half a" : "one")} comp-off day " +
                     "(see Comp-off).");
    }

    protected override async Task UpdateAsync(HumanResourceDbContext context, Attendance entity)
    {
        // The row is loaded tracked with its Sessions, so RemoveRange below has them to delete.
        // FirstAsync throws if the row is gone. SerialNumber and the Created fields are not copied
        // and keep their stored values.
        var row = await context.Attendances.Include(a => a.Sessions)
            .FirstAsync(a => a.Id == entity.Id);
        row.EmployeeId = entity.EmployeeId;
        row.Date = entity.Date;
        row.Status = entity.Status;
        row.Hours = entity.Hours;
        row.OvertimeHours = entity.OvertimeHours;
        row.ProjectId = entity.ProjectId;
        row.Note = entity.Note;
        row.UpdatedUtc = entity.UpdatedUtc;
        row.UpdatedBy = entity.UpdatedBy;

        // Drop the stored session rows, then resync them.
        context.AttendanceSessions.RemoveRange(row.Sessions);
        row.SyncSessions();
    }

    protected override IQueryable<Attendance> ApplySearch(IQueryable<Attendance> query, string text)
    {
        // Each of the four columns is matched against the same pattern, so a hit on any one of
        // them keeps the row.
        var pattern = LikePattern(text);
        return query.Where(a => EF.Functions.Like(a.SerialNumber, pattern)
            || EF.Functions.Like(a.Employee!.Name, pattern)
            || EF.Functions.Like(a.Employee!.SerialNumber, pattern)
            || EF.Functions.Like(a.Note!, pattern));
    }

    /// <summary>
    /// Newest dates come first. Id descending gives rows with the same date a fixed order.
    /// </summary>
    protected override IQueryable<Attendance> Query(HumanResourceDbContext context) =>
        context.Attendances.Include(a => a.Employee).OrderByDescending(a => a.Date).ThenByDescending(a => a.Id);

    /// <summary>
    /// Only scalar fields are copied; the Employee navigation and Sessions are left out.
    /// </summary>
    protected override Attendance Clone(Attendance source) => new()
    {
        Id = source.Id, SerialNumber = source.SerialNumber, CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy, UpdatedUtc = source.UpdatedUtc, UpdatedBy = source.UpdatedBy,
        EmployeeId = source.EmployeeId, Date = source.Date, Status = source.Status, Hours = source.Hours,
        OvertimeHours = source.OvertimeHours, ProjectId = source.ProjectId, Note = source.Note
    };

    /// <summary>
    /// Audit fields are excluded and the date is cut to its day. So two entries that differ only in
    /// time of day or in update stamps give the same string.
    /// </summary>
    protected override string Fingerprint(Attendance e) => string.Join("|",
        e.EmployeeId, e.Date.Date, e.Status, e.Hours, e.OvertimeHours, e.ProjectId, e.Note);

    /// <summary>Register entries - attendance, no money.</summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Attendance No", e => e.SerialNumber),
        Col("Date", e => e.Date),
        Col("Employee Code", e => e.Employee?.SerialNumber),
        Col("Employee", e => e.Employee?.Name),
        Col("Status", e => EnumOption<AttendanceStatus>.Label(e.Status)),
        Col("Hours", e => e.Hours),
        Col("Overtime hours", e => e.OvertimeHours),
        Col("Note", e => e.Note),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
