using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

// Minutes of a progress committee meeting: which trainees have BE cases on the agenda,
// the decision of each one, the next meeting date. Load the BE cases puts the cases of
// the meeting date on it straight.
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/committee-meetings")]
public partial class CommitteeMeetings
{
    static readonly (string Label, string Path)[] ValidatedFields = [];
    List<PickItem> members = [];
    Dictionary<int, string> traineeNames = [];
    Dictionary<int, string> reportSerials = [];
    List<CommitteeAction> actions = [];

    // auto-fill: /human-resource/committee-meetings?loadCases=1&date=yyyy-MM-dd loads the
    // cases of that date into a new meeting.
    [SupplyParameterFromQuery(Name = "loadCases")]
    public int? LoadCasesFromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "date")]
    public string? DateFromQuery { get; set; }

    bool casesPreloaded;

    protected override string SequenceKey => "CommitteeMeeting";
    protected override string SerialPrefix => "CM";
    protected override string EntityLabel => "committee meeting";

    protected override string DisplayName(CommitteeMeeting entity) =>
        entity.MeetingDate?.ToString("dd-MMM-yyyy") ?? entity.SerialNumber;

    /// <summary>
    /// Ids missing from the map, such as a trainee added after the page loaded, show "?" and never
    /// throw.
    /// </summary>
    string NameOf(int traineeId) =>
        traineeNames.GetValueOrDefault(traineeId, "?");

    string ReportOf(int reportId) =>
        reportSerials.GetValueOrDefault(reportId, "?");

    protected override CommitteeMeeting CreateNew() => new()
    {
        // a date in the URL seeds the meeting
        MeetingDate = DateTime.TryParse(DateFromQuery, out var seeded) ? seeded : Today
    };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        members = await DevelopmentPicks.PeopleAsync(context, r => r.IsCommitteeMember);

        traineeNames = await context.Trainees.AsNoTracking().Include(d => d.Employee)
            .ToDictionaryAsync(d => d.Id, d => d.Name);

        reportSerials = await context.ProgressReports.AsNoTracking()
            .ToDictionaryAsync(r => r.Id, r => r.SerialNumber);

        // auto-fill from the query string, once per page visit
        if (LoadCasesFromQuery == 1 && !casesPreloaded && !IsEditing)
        {
            // Set before the await so a second OnLoadedAsync during the same visit cannot load the
            // cases twice; the IsEditing check keeps the query string from adding cases to an
            // existing meeting.
            casesPreloaded = true;
            await AddCasesAsync(context);
        }
    }

    // the actions (and decisions) minuted on this meeting, listed under it
    protected override void OnEntityLoaded() => _ = LoadActionsAsync(Entity.Id);

    async Task LoadActionsAsync(int meetingId)
    {
        // A context of its own, so this background load never shares the page's context with a
        // save running at the same time.
        await using var context = await DbFactory.CreateDbContextAsync();
        actions = await context.CommitteeActions
            .Include(a => a.Trainee).ThenInclude(t => t.Employee)
            .Where(a => a.CommitteeMeetingId == meetingId)
            .OrderBy(a => a.Id)
            .AsNoTracking().ToListAsync();
        await InvokeAsync(StateHasChanged);
    }

    // Load the BE cases: every case due at the meeting date gets a row - report, stage,
    // count - so the committee records its decision. Rows already on the meeting are left
    // as they are (so clicking again only adds the cases that became due since).
    async Task LoadCasesAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        var added = await AddCasesAsync(context);
        ShowInfo(added == 0
            ? "No more BE cases as on the meeting date."
            : $"{added} case(s) put on the agenda.");
    }

    async Task<int> AddCasesAsync(HumanResourceDbContext context)
    {
        // the cases of the visible trainees that are due at the meeting date
        var agenda = await BeCases.LoadAsync(
            context, Entity.MeetingDate ?? Today, VisibleTrainees);

        var added = 0;
        foreach (var c in agenda.AllCases)
        {
            // Duplicate check is by report id, so clicking Load again only adds reports that
            // became due since; rows already on the agenda keep their outcome text.
            if (Entity.Cases.Any(x => x.ProgressReportId == c.ReportId))
                continue;

            Entity.Cases.Add(new CommitteeCase
            {
                ProgressReportId = c.ReportId,
                TraineeId = c.TraineeId,
                Stage = c.Stage,
                BeCount = c.BeCount,
            });
            added++;
        }

        // serial numbers for rows that were already added without saving first
        reportSerials = await context.ProgressReports.AsNoTracking()
            .ToDictionaryAsync(r => r.Id, r => r.SerialNumber);
        return added;
    }

    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        if (Entity.MeetingDate is null)
        {
            ShowError("Give the meeting date."); return Task.FromResult(false);
        }

        // Each time check applies only when both ends are given; a meeting with just a start time
        // passes.
        if (Entity.FromTime is not null && Entity.ToTime is not null
            && Entity.ToTime < Entity.FromTime)
        {
            ShowError("The meeting ends before it starts."); return Task.FromResult(false);
        }

        // Equal dates fail too: the next meeting must be at least a day later.
        if (Entity.NextMeetingDate is not null && Entity.MeetingDate is not null
            && Entity.NextMeetingDate <= Entity.MeetingDate)
        {
            ShowError("The next meeting is not after this one."); return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    protected override async Task UpdateAsync(HumanResourceDbContext context,
        CommitteeMeeting entity)
    {
        // the cases of a meeting belong to it: remove the ones the committee took off
        var keptIds = await context.CommitteeCases
            .Where(c => c.CommitteeMeetingId == entity.Id)
            .Select(c => c.Id).ToListAsync();

        var kept = entity.Cases.Select(c => c.Id).ToHashSet();

        // Cases in the database but no longer in the edited list were removed on screen; a stub
        // with only the Id lets the context delete them without loading the rows.
        foreach (var removed in keptIds.Where(id => !kept.Contains(id)))
            context.Remove(new CommitteeCase { Id = removed });

        // New rows have no meeting id yet; setting it on every line ties them to this meeting
        // before Update marks the graph.
        foreach (var line in entity.Cases)
            line.CommitteeMeetingId = entity.Id;

        context.Update(entity);
    }

    // the reports on the agenda carry the id of the meeting, set here once the meeting
    // has one; reports taken off the agenda lose it.
    protected override async Task AfterSavedAsync(CommitteeMeeting entity, bool wasEditing)
    {
        await using var context = await DbFactory.CreateDbContextAsync();

        // Reports still on the agenda get this meeting's id, and reports that carried it but were
        // taken off are set back to null; the query fetches both sets so one pass handles either
        // case.
        var reportIds = entity.Cases.Select(c => c.ProgressReportId).ToList();
        var reports = await context.ProgressReports
            .Where(r => reportIds.Contains(r.Id) || r.CommitteeMeetingId == entity.Id)
            .ToListAsync();

        foreach (var report in reports)
            report.CommitteeMeetingId = reportIds.Contains(report.Id) ? entity.Id : null;

        await context.SaveChangesAsync();
    }

    protected override IQueryable<CommitteeMeeting> ApplySearch(
        IQueryable<CommitteeMeeting> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(m =>
            EF.Functions.Like(m.SerialNumber, pattern)
            || EF.Functions.Like(m.Venue, pattern)
            || EF.Functions.Like(m.Notes, pattern));
    }

    protected override IQueryable<CommitteeMeeting> Query(HumanResourceDbContext context) =>
        context.CommitteeMeetings.Include(m => m.Cases)
            .OrderByDescending(m => m.CreatedUtc).ThenByDescending(m => m.Id);

    /// <summary>
    /// A deep copy of the case rows, so edits to a clone's cases do not touch the original list.
    /// </summary>
    protected override CommitteeMeeting Clone(CommitteeMeeting m) => new()
    {
        Id = m.Id, SerialNumber = m.SerialNumber,
        CreatedUtc = m.CreatedUtc, CreatedBy = m.CreatedBy,
        UpdatedUtc = m.UpdatedUtc, UpdatedBy = m.UpdatedBy,
        MeetingDate = m.MeetingDate, FromTime = m.FromTime, ToTime = m.ToTime,
        Venue = m.Venue, AttendeeIds = m.AttendeeIds, Notes = m.Notes,
        NextMeetingDate = m.NextMeetingDate,
        Cases = m.Cases.Select(c => new CommitteeCase
        {
            Id = c.Id, CommitteeMeetingId = c.CommitteeMeetingId,
            ProgressReportId = c.ProgressReportId, TraineeId = c.TraineeId,
            Stage = c.Stage, BeCount = c.BeCount, Outcome = c.Outcome
        }).ToList()
    };

    protected override string Fingerprint(CommitteeMeeting e) => string.Join("|",
    [
        e.MeetingDate?.ToString("o"), e.FromTime, e.ToTime, e.Venue, e.AttendeeIds, e.Notes,
        e.NextMeetingDate?.ToString("o"),
        string.Join(";", e.Cases.Select(c => $"{c.ProgressReportId}:{c.Outcome}"))
    ]);

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Meeting Ref", e => e.SerialNumber),
        Col("Date", e => e.MeetingDate),
        Col("From", e => e.FromTime?.ToString(@"hh\:mm")),
        Col("To", e => e.ToTime?.ToString(@"hh\:mm")),
        Col("Venue", e => e.Venue),
        Col("Cases", e => e.Cases.Count),
        Col("Next meeting", e => e.NextMeetingDate)
    ];
}
