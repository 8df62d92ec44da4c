/*
 * Runs the entry page for hostel room allotments by overriding hooks of EduEntryPage. On load it
 * caches all students and the room occupancy as of Today, and the student and room pickers are
 * filtered from these caches against the allotment being edited. Before a save, HostelRules is
 * asked for problems and any problem blocks the save. Dates, notes and the mess flag are then
 * normalized and navigations cleared so that only the foreign keys are written, and after a save
 * the occupancy cache is reloaded so free-bed counts stay current.
 */
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Best.Controls;

namespace Best.Components.Pages.EducationModule;

[Authorize(Policy = "PageAccess")]
[Route("/education/hostel-allotment")]
public partial class HostelAllotments : EduEntryPage<HostelAllotment>
{
    /// <summary>
    /// Holds every student, not just those studying, so a past allotment's student still resolves
    /// for names and the picker.
    /// </summary>
    List<Student> students = new();
    /// <summary>
    /// Per-room occupancy as of Today, feeding RoomChoices.
    /// </summary>
    List<RoomOccupancy> occupancy = new();

    /// <summary>
    /// Pairs each validated entity property with the CSS selector of its input.
    /// </summary>
    static readonly (string Field, string Selector)[] ValidatedFields =
    [
        (nameof(HostelAllotment.StudentId), "#allotStudentInput"),
        (nameof(HostelAllotment.RoomId), "#allotRoomInput")
    ];

    // the same pick again, for the chosen row's occupancy and the labels
    public sealed record RoomChoice(int Id, string Display, string Text, RoomOccupancy Occupancy);

    /// <summary>
    /// Null when StudentId is unset or matches no loaded student.
    /// </summary>
    Student? PickedStudent => students.FirstOrDefault(s => s.Id == Entity.StudentId);

    string StudentLine => PickedStudent is { } s ? $"{s.ClassAndSection} - {s.Gender}" : string.Empty;

    /// <summary>
    /// A student who is no longer studying stays listed only while already on this allotment, so
    /// editing an old row keeps its value.
    /// </summary>
    IEnumerable<Student> StudentChoices =>
        students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

    /// <summary>
    /// Recomputed on every access. The current room is always kept; any other room needs an active
    /// hostel, a free bed and, once a student is picked, a hostel whose For suits the student's
    /// gender. A room 12 on floor 2 with 1 of 3 beds free shows as "CODE 12 (floor 2) - 1 of 3
    /// free", and with a blank floor as "CODE 12 - 1 of 3 free".
    /// </summary>
    IEnumerable<RoomChoice> RoomChoices =>
        occupancy.Where(o => o.Room.Id == Entity.RoomId
                             || ((o.Room.Hostel is { IsActive: true, } h)
                                 && !o.Full
                                 && (PickedStudent is not { } s || HostelRules.Suits(h.For, s.Gender))))
            .Select(o => new RoomChoice(
                o.Room.Id,
                $"{o.Room.Hostel?.Code} {o.Room.RoomNumber}"
                + $"{(string.IsNullOrWhiteSpace(o.Room.Floor) ? string.Empty : $" (floor {o.Room.Floor})")} - "
                + $"{o.Free} of {o.Room.Beds} free",
                $"{o.Room.Hostel?.Name}, room {o.Room.RoomNumber}",
                o));

    /// <summary>
    /// Reruns the room filter, so this is null when RoomId is unset or absent from occupancy.
    /// </summary>
    RoomChoice? PickedRoom => RoomChoices.FirstOrDefault(r => r.Id == Entity.RoomId);

    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.HostelsEnabled;
    protected override string SequenceKey => "EduHostelAllotment";
    protected override string SerialPrefix => "HA";
    protected override string EntityLabel => "room allotment";

    /// <summary>
    /// Falls back from the loaded navigation, to the cached student list, to the serial number.
    /// </summary>
    protected override string DisplayName(HostelAllotment entity)
    {
        return entity.Student?.Name
               ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name
               ?? entity.SerialNumber;
    }

    /// <summary>
    /// Mess defaults to on only when the mess feature is enabled.
    /// </summary>
    protected override HostelAllotment CreateNew() => new() { FromDate = Today, TakesMess = Settings.MessEnabled };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        students = await context.Students
            .AsNoTracking()
            .Include(s => s.Class)
            .Include(s => s.Section)
            .OrderBy(s => s.SerialNumber)
            .ToListAsync();

        occupancy = await HostelRules.OccupancyAsync(context, 0, Today);
    }

    protected override async Task AfterSavedAsync(HostelAllotment entity, bool wasEditing)
    {
        // a saved allotment changes the board: a bed just taken is no longer free
        await using var context = await DbFactory.CreateDbContextAsync();
        occupancy = await HostelRules.OccupancyAsync(context, 0, Today);
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // Every message is shown, joined by spaces, and the save is refused.
        var problems = await HostelRules.AllotmentProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(HostelAllotment entity)
    {
        base.PrepareForSave(entity);
        // Time of day is dropped, matching the day-level comparison in Fingerprint.
        entity.FromDate = entity.FromDate.Date;
        entity.VacatedOn = entity.VacatedOn?.Date;
        // Blank notes are stored as null; others are trimmed.
        entity.Notes = string.IsNullOrWhiteSpace(entity.Notes) ? null : entity.Notes.Trim();
        // A true flag left from an earlier setting would otherwise persist while mess is switched
        // off.
        if (!Settings.MessEnabled)
        {
            entity.TakesMess = false;
        }

        entity.Student = null; // display-only navigations hold the last pick; the FK must govern
        entity.Room = null;
    }

    protected override IQueryable<HostelAllotment> ApplySearch(IQueryable<HostelAllotment> query, string text)
    {
        var pattern = LikePattern(text);

        // A row is kept when any of these fields matches the pattern with SQL LIKE.
        return query.Where(a =>
            EF.Functions.Like(a.SerialNumber, pattern) ||
            EF.Functions.Like(a.Student!.Name, pattern) ||
            EF.Functions.Like(a.Student.SerialNumber, pattern) ||
            EF.Functions.Like(a.Room!.RoomNumber, pattern) ||
            EF.Functions.Like(a.Room.Hostel!.Name, pattern));
    }

    /// <summary>
    /// Current allotments sort first because false orders before true on VacatedOn != null, then by
    /// hostel code and room number, with the latest From date first.
    /// </summary>
    protected override IQueryable<HostelAllotment> Query(EducationDbContext context) => context.HostelAllotments
        .Include(a => a.Student!).ThenInclude(s => s.Class)
        .Include(a => a.Room!).ThenInclude(r => r.Hostel)
        .OrderBy(a => a.VacatedOn != null)
        .ThenBy(a => a.Room!.Hostel!.Code)
        .ThenBy(a => a.Room!.RoomNumber)
        .ThenByDescending(a => a.FromDate);

    /// <summary>
    /// Copies scalar fields only, so the copy's Student and Room navigations stay null.
    /// </summary>
    protected override HostelAllotment Clone(HostelAllotment s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        StudentId = s.StudentId,
        RoomId = s.RoomId,
        BedNumber = s.BedNumber,
        FromDate = s.FromDate,
        VacatedOn = s.VacatedOn,
        TakesMess = s.TakesMess,
        Notes = s.Notes
    };

    /// <summary>
    /// Only user-editable values go in, with dates taken by day, so audit stamps and the serial
    /// never make two copies differ.
    /// </summary>
    protected override string Fingerprint(HostelAllotment e) =>
        string.Join("|", e.StudentId, e.RoomId, e.BedNumber, e.FromDate.Date, e.VacatedOn?.Date, e.TakesMess, e.Notes);

    /// <summary>
    /// Navigation columns yield null unless rows were loaded with Student, Class, Room and Hostel
    /// included, as Query does.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Allotment No", e => e.SerialNumber),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name),
        Col("Class", e => e.Student?.Class?.Name),
        Col("Hostel", e => e.Room?.Hostel?.Name),
        Col("Room", e => e.Room?.RoomNumber),
        Col("Bed", e => e.BedNumber),
        Col("From", e => e.FromDate),
        Col("Vacated", e => e.VacatedOn),
        Col("Mess", e => e.TakesMess),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];
}
