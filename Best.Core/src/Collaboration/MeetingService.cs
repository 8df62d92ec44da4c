using Best.Core.Data;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Collaboration;

/// <summary>An invited user's answer to a meeting.</summary>
public enum AttendeeStatus { Pending, Accepted, Declined }

/// <summary>Something a meeting can be about, from one of the application's modules.</summary>
public sealed record MeetingLink(string Kind, int Id, string Text);

/// <summary>Where a meeting form finds the things a meeting can be linked to (projects, say).</summary>
public interface IMeetingLinkSource
{
    string Kind { get; }

    /// <summary>The things matching the text; all of them for no text.</summary>
    Task<IReadOnlyList<MeetingLink>> SearchAsync(string? text);
}

public sealed record MeetingAttendeeView(string UserId, string Name, string Email, AttendeeStatus Status);

public sealed record MeetingView(Meeting Meeting, string OrganizerName, IReadOnlyList<MeetingAttendeeView> Attendees);

/// <summary>Meetings between the application's users: scheduled, changed, answered and cancelled.</summary>
public sealed class MeetingService(IDbContextFactory<CoreDbContext> factory, IEnumerable<IMeetingLinkSource> linkSources)
{
    public IEnumerable<IMeetingLinkSource> LinkSources { get; } = linkSources;

    /// <summary>The user's meetings (organised or invited to) that overlap the window, earliest first.</summary>
    public async Task<IReadOnlyList<MeetingView>> ListAsync(string userId, DateTime fromUtc, DateTime toUtc)
    {
        await using var context = await factory.CreateDbContextAsync();
        var invited = context.Set<MeetingAttendee>().Where(a => a.UserId == userId).Select(a => a.MeetingId);
        var meetings = await context.Set<Meeting>().AsNoTracking()
            .Where(m => m.StartUtc < toUtc && m.EndUtc > fromUtc && (m.OrganizerId == userId || invited.Contains(m.Id)))
            .OrderBy(m => m.StartUtc).ToListAsync();
        var people = await People.AllAsync(context);
        var views = new List<MeetingView>();
        foreach (var meeting in meetings) views.Add(await ViewAsync(context, meeting, people));
        return views;
    }

    public async Task<MeetingView?> GetAsync(int id)
    {
        await using var context = await factory.CreateDbContextAsync();
        var meeting = await context.Set<Meeting>().AsNoTracking().FirstOrDefaultAsync(m => m.Id == id);
        return meeting is null ? null : await ViewAsync(context, meeting, await People.AllAsync(context));
    }

    /// <summary>The meeting held in the room, or null when no meeting has it.</summary>
    public async Task<MeetingView?> GetByRoomAsync(string room)
    {
        await using var context = await factory.CreateDbContextAsync();
        var meeting = await context.Set<Meeting>().AsNoTracking().FirstOrDefaultAsync(m => m.RoomKey == room);
        return meeting is null ? null : await ViewAsync(context, meeting, await People.AllAsync(context));
    }

    /// <summary>
    /// Schedules a new meeting (id 0; it gets its id and room) or changes one; the invited users
    /// who stay keep their answers. Returns a note saying what was done.
    /// </summary>
    public async Task<string> SaveAsync(Meeting meeting, List<string> attendeeIds, string baseUrl)
    {
        await using var context = await factory.CreateDbContextAsync();
        var invited = attendeeIds.Where(a => a != meeting.OrganizerId).Distinct().ToList();
        if (meeting.Id == 0)
        {
            meeting.RoomKey = Guid.NewGuid().ToString("N")[..16];
            context.Add(meeting);
        }
        else
        {
            var stored = await context.Set<Meeting>().FirstAsync(m => m.Id == meeting.Id);
            meeting.RoomKey = stored.RoomKey;
            context.Entry(stored).CurrentValues.SetValues(meeting);
            var dropped = await context.Set<MeetingAttendee>().Where(a => a.MeetingId == meeting.Id && !invited.Contains(a.UserId)).ToListAsync();
            context.RemoveRange(dropped);
        }
        await context.SaveChangesAsync();

        var known = await context.Set<MeetingAttendee>().Where(a => a.MeetingId == meeting.Id).Select(a => a.UserId).ToListAsync();
        context.AddRange(invited.Except(known).Select(u => new MeetingAttendee { MeetingId = meeting.Id, UserId = u, Status = AttendeeStatus.Pending }));
        await context.SaveChangesAsync();
        var who = invited.Count switch { 0 => "no one else is invited", 1 => "1 person is invited", var n => $"{n} people are invited" };
        return $"\"{meeting.Title}\" is on the calendar; {who}. Join at {JoinUrl(baseUrl, meeting.RoomKey)}";
    }

    /// <summary>Cancels the meeting; only its organiser or a Super Admin may.</summary>
    public async Task<string> DeleteAsync(int id, string userId, bool isSuperAdmin, string baseUrl)
    {
        await using var context = await factory.CreateDbContextAsync();
        var meeting = await context.Set<Meeting>().FirstOrDefaultAsync(m => m.Id == id);
        if (meeting is null) return "There is no such meeting.";
        if (meeting.OrganizerId != userId && !isSuperAdmin) return "Only the organiser can cancel this meeting.";
        var attendees = await context.Set<MeetingAttendee>().Where(a => a.MeetingId == id).ToListAsync();
        context.RemoveRange(attendees);
        context.Remove(meeting);
        await context.SaveChangesAsync();
        return $"\"{meeting.Title}\" is cancelled; its room {JoinUrl(baseUrl, meeting.RoomKey)} is closed.";
    }

    public async Task RespondAsync(int id, string userId, AttendeeStatus status)
    {
        await using var context = await factory.CreateDbContextAsync();
        var attendee = await context.Set<MeetingAttendee>().FirstOrDefaultAsync(a => a.MeetingId == id && a.UserId == userId);
        if (attendee is null) return;
        attendee.Status = status;
        await context.SaveChangesAsync();
    }

    private static string JoinUrl(string baseUrl, string room) => $"{baseUrl.TrimEnd('/')}/meeting/{room}";

    private static async Task<MeetingView> ViewAsync(CoreDbContext context, Meeting meeting, Dictionary<string, Person> people)
    {
        var attendees = await context.Set<MeetingAttendee>().AsNoTracking().Where(a => a.MeetingId == meeting.Id).ToListAsync();
        return new MeetingView(meeting, people.NameOf(meeting.OrganizerId),
            attendees.Select(a => new MeetingAttendeeView(a.UserId, people.NameOf(a.UserId),
                people.TryGetValue(a.UserId, out var p) ? p.Email : string.Empty, a.Status)).ToList());
    }
}
