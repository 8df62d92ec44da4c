namespace Best.Api.Contracts;

/// <summary>
/// Only Title is required. Start and end are nullable here, and every other field has a default, so
/// a request may leave any of them out.
/// </summary>
public sealed record MeetingRequest(
    string Title,
    DateTime? StartUtc, DateTime? EndUtc,
    string? Description = null,
    // Optional internal attendees, picked from the assistant's user list. The
    // organizer is implied, so don't include your own id.
    string[]? AttendeeIds = null,
    // Optional free-form outsider emails, comma-separated.
    string? GuestEmails = null,
    // Minutes before StartUtc to remind attendees.
    int ReminderMinutes = 10,
    // Optional pointer to the task or project this prep work belongs to, so
    // "what should I get ready for" can come back grounded in real work.
    string? LinkKind = null,
    int? LinkId = null,
    // Label for whatever the link targets — the web loads todos and projects
    // in separate queries, so the client can't always resolve the title from
    // what it already has on screen.
    string? LinkText = null);

/// <summary>
/// Unlike the request, start and end are always set. MyStatus and CanEdit depend on which user is
/// viewing the meeting.
/// </summary>
public sealed record MeetingDto(int Id, string Title, string? Description,
    DateTime StartUtc, DateTime EndUtc,
    string OrganizerId, string OrganizerName,
    int ReminderMinutes, string? GuestEmails,
    string? LinkKind, int? LinkId, string? LinkText, string MyStatus, bool CanEdit,
    // A URL to join a video call, if the organizer pasted one.
    string? JoinUrl,
    IReadOnlyList<MeetingAttendeeDto> Attendees);

// Save acknowledgement: what the meeting looks like now, plus a short spoken
// note.
public sealed record MeetingSavedDto(MeetingDto Meeting, string Note);

public sealed record MeetingResponseRequest(string Status);

/// <summary>
/// All three parts are required here, while the matching LinkKind, LinkId and LinkText on a request
/// are each optional.
/// </summary>
public sealed record MeetingLinkDto(string Kind, int Id, string Text);
