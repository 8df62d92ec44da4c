/*
 * Runs an entry page for hostel out-passes: it loads all students and the set of students with a
 * hostel allotment covering today, and only those (plus the pass's own student) can be picked.
 * Picking a student or loading a pass looks up that student's room and the hostel's in-time for
 * the pass's out time and shows it as a line of text. Status changes stamp the approver and the
 * return time. Before saving, the hostel rules check the pass and any problems block the save.
 * Blank optional text is then stored as null.
 */
using System.Linq.Expressions;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Best.Core.Security;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using DevExpress.Blazor;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Leave from a hostel - student, reason, destination, timings. Stepping "Out" logs the exit; a late
/// return is flagged in the grid. Only hostel-staying students may be sent out.
/// </summary>
[Authorize(Policy = "PageAccess")]
public partial class OutPasses : EduEntryPage<OutPass>
{
    /// <summary>
    /// All students with class and section, ordered by serial number; also used to find a name when
    /// the pass has no loaded Student.
    /// </summary>
    private List<Student> students = [];
    /// <summary>
    /// Ids of students whose allotment starts on or before today and is not vacated before today,
    /// built once on load.
    /// </summary>
    private HashSet<int> staying = [];
    /// <summary>
    /// Room line for the picked student, or empty when no student or no allotment is found.
    /// </summary>
    private string stayText = string.Empty;

    private static readonly (string, string)[] ValidatedFields =
        [("StudentId", "#outPassStudentInput"), ("Reason", "#outPassReasonInput")];

    /// <summary>
    /// One option per enum value, shown with the Label text, for choosing a status.
    /// </summary>
    private static readonly IReadOnlyList<StatusOption> StatusOptions =
        Enum.GetValues<OutPassStatus>().Select(s => new StatusOption(s, Label(s))).ToList();

    private sealed record StatusOption(OutPassStatus Value, string Text);

    /// <summary>
    /// Any value not named here, and any added later, shows as "Turned down".
    /// </summary>
    private static string Label(OutPassStatus status) => status switch
    {
        OutPassStatus.Requested => "Asked for",
        OutPassStatus.Approved => "Out (approved)",
        OutPassStatus.Returned => "Back",
        _ => "Turned down",
    };

    /// <summary>Local "now" for out/back times and the late stamp.</summary>
    private DateTime Now => (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().DateTime;

    /// <summary>
    /// Keeps the pass's current student in the list even if that student no longer has an allotment
    /// today, so an older pass still shows its student.
    /// </summary>
    private IEnumerable<Student> StudentChoices =>
        students.Where(s => staying.Contains(s.Id) || s.Id == Entity.StudentId);

    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.HostelsEnabled && s.HostelOutPassEnabled;
    protected override string SequenceKey => "EduOutPass";
    protected override string SerialPrefix => "OP";
    protected override string EntityLabel => "out-pass";

    protected override string DisplayName(OutPass entity) =>
        entity.Student?.Name ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name ?? entity.SerialNumber;

    protected override OutPass CreateNew()
    {
        var now = Now;
        var outAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        // Times are cut to the whole minute; the expected return is 8 PM the same day if that is
        // still ahead, else four hours after leaving. Out at 14:37 gives 20:00; out at 21:10 gives
        // 01:10 the next day.
        return new OutPass { OutAt = outAt, ExpectedBackAt = outAt.Date.AddHours(20) > outAt ? outAt.Date.AddHours(20) : outAt.AddHours(4) };
    }

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        var today = Today;
        students = await context.Students.AsNoTracking().Include(s => s.Class).Include(s => s.Section)
            .OrderBy(s => s.SerialNumber).ToListAsync();
        var allottedToday = await context.HostelAllotments.AsNoTracking()
            .Where(a => a.FromDate <= today && (a.VacatedOn == null || a.VacatedOn >= today))
            .Select(a => a.StudentId).ToListAsync();
        staying = allottedToday.ToHashSet();
        await LoadStayAsync(context);
    }

    /// <summary>
    /// Started without awaiting, so loading does not wait for the room line, which re-renders
    /// itself when done.
    /// </summary>
    protected override void OnEntityLoaded() => _ = StudentPickedAsync();

    /// <summary>A pick or pass changed - reload the room line.</summary>
    private async Task StudentPickedAsync()
    {
        // Skips the lookup when the page is read-only or the hostel out-pass setting is off.
        if (Disabled || SwitchedOff)
        {
            return;
        }

        // Uses its own short-lived context because it runs outside the page's load context.
        await using var context = await DbFactory.CreateDbContextAsync();
        await LoadStayAsync(context);
        await InvokeAsync(StateHasChanged);
    }

    private async Task LoadStayAsync(EducationDbContext context)
    {
        // The stay is looked up at the pass's out time, not today, so an older pass shows the room
        // held then.
        var allotment = Entity.StudentId > 0
            ? await HostelRules.StayOfAsync(context, Entity.StudentId, Entity.OutAt)
            : null;
        stayText = allotment?.Room is { } room
            ? $"{room.Hostel?.Name}, room {room.RoomNumber}" + (string.IsNullOrEmpty(room.Hostel?.InTime)
                ? string.Empty : $" - back by {room.Hostel!.InTime}")
            : string.Empty;
    }

    /// <summary>Changing the status: approving stamps the approver; back in stamps the time.</summary>
    private void StatusChanged(OutPassStatus status)
    {
        Entity.Status = status;
        // An approver already entered is kept; only a blank one is filled with the signed-in user.
        if (status == OutPassStatus.Approved && string.IsNullOrWhiteSpace(Entity.ApprovedBy))
        {
            Entity.ApprovedBy = SignedInUser;
        }

        if (status == OutPassStatus.Returned && Entity.ReturnedAt is null)
        {
            var now = Now;
            Entity.ReturnedAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        }
        else if (status != OutPassStatus.Returned)
        {
            // Moving away from Returned clears the return time, so going back to Returned stamps a
            // fresh one.
            Entity.ReturnedAt = null;
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Trimmed before the rule check so a reason of only spaces is checked as empty.
        Entity.Reason = Entity.Reason?.Trim() ?? string.Empty;
        await using var context = await DbFactory.CreateDbContextAsync();
        var problems = await HostelRules.OutPassProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            // All problems are shown together in one message, and returning false stops the save.
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(OutPass entity)
    {
        base.PrepareForSave(entity);
        entity.Destination = string.IsNullOrWhiteSpace(entity.Destination) ? null : entity.Destination.Trim();
        entity.EscortName = string.IsNullOrWhiteSpace(entity.EscortName) ? null : entity.EscortName.Trim();
        entity.ApprovedBy = string.IsNullOrWhiteSpace(entity.ApprovedBy) ? null : entity.ApprovedBy.Trim();
        entity.Remarks = string.IsNullOrWhiteSpace(entity.Remarks) ? null : entity.Remarks.Trim();
        // Dropping the navigation leaves only StudentId to be written, so the loaded Student is
        // not saved along with the pass.
        entity.Student = null;
    }

    protected override IQueryable<OutPass> ApplySearch(IQueryable<OutPass> query, string text)
    {
        var pattern = LikePattern(text);
        // Matches the text against pass number, student name, admission number, reason and
        // destination.
        return query.Where(p => EF.Functions.Like(p.SerialNumber, pattern) || EF.Functions.Like(p.Student.Name, pattern)
            || EF.Functions.Like(p.Student.SerialNumber, pattern) || EF.Functions.Like(p.Reason, pattern)
            || EF.Functions.Like(p.Destination, pattern));
    }

    /// <summary>
    /// Sorting on "not Approved" puts approved passes first, since false sorts before true. Within
    /// each group the latest out time comes first, and Id breaks ties.
    /// </summary>
    protected override IQueryable<OutPass> Query(EducationDbContext context) => context.OutPasses
        .Include(p => p.Student)
        .OrderBy(p => p.Status != OutPassStatus.Approved).ThenByDescending(p => p.OutAt).ThenByDescending(p => p.Id);

    /// <summary>
    /// Copies the stored fields but not the Student navigation.
    /// </summary>
    protected override OutPass Clone(OutPass s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        StudentId = s.StudentId, Reason = s.Reason, Destination = s.Destination, EscortName = s.EscortName,
        OutAt = s.OutAt, ExpectedBackAt = s.ExpectedBackAt, ReturnedAt = s.ReturnedAt, Status = s.Status,
        ApprovedBy = s.ApprovedBy, Remarks = s.Remarks,
    };

    /// <summary>
    /// Leaves out Id, serial number and the created and updated stamps, so only edited pass fields
    /// change this string.
    /// </summary>
    protected override string Fingerprint(OutPass e) => string.Join("|", e.StudentId, e.Reason, e.Destination,
        e.EscortName, e.OutAt, e.ExpectedBackAt, e.ReturnedAt, e.Status, e.ApprovedBy, e.Remarks);

    /// <summary>
    /// Status is exported as its display label rather than the enum name.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Pass No", e => e.SerialNumber), Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name), Col("Reason", e => e.Reason),
        Col("Going to", e => e.Destination), Col("With", e => e.EscortName),
        Col("Out", e => e.OutAt), Col("Back by", e => e.ExpectedBackAt), Col("Came back", e => e.ReturnedAt),
        Col("Status", e => Label(e.Status)), Col("Approved by", e => e.ApprovedBy), Col("Remarks", e => e.Remarks),
        Col("Created", e => e.CreatedLocal),
    ];
}
