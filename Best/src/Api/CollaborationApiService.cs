/*
 * Sits between the API endpoints and the chat, meeting and ticket services. Each public method
 * takes a CollabCaller and checks membership, visibility or role. It then validates the request
 * into field-keyed errors and calls a core service. The result is mapped to a DTO, and most
 * methods wrap it in an ApiOutcome with a status. Something the caller may not see is reported as
 * NotFound, exactly like something that does not exist. After a write, most methods reload the
 * record so the returned DTO shows what was stored rather than what was sent.
 */
using System.Collections.Generic;

using Best.Api.Contracts;
using Best.Core.Collaboration;
using Best.Core.Models;
using Best.Core.Support;

namespace Best.Api;

public sealed class CollaborationApiService
{
    private ChatService chat;
    private MeetingService meetings;
    private TicketService tickets;
    /// <summary>
    /// Optional; when it is null, TicketAccessAsync returns an empty team list even for support
    /// callers.
    /// </summary>
    private PresenceService? presence;

    public CollaborationApiService(ChatService chat, MeetingService meetings, TicketService tickets, PresenceService? presence = null)
    {
        this.chat = chat;
        this.meetings = meetings;
        this.tickets = tickets;
        this.presence = presence;
    }

    /// <summary>
    /// Ok, Created and NotFound differ only in status; none carries errors, and NotFound and
    /// Invalid carry a default value that callers should not read.
    /// </summary>
    private static ApiOutcome<T> Ok<T>(T value)
        => new ApiOutcome<T>(value, ApiStatus.Ok, null);

    private static ApiOutcome<T> Created<T>(T value)
        => new ApiOutcome<T>(value, ApiStatus.Created, null);

    private static ApiOutcome<T> NotFound<T>()
        => new ApiOutcome<T>(default!, ApiStatus.NotFound, null);

    /// <summary>
    /// Shortcut for a single field error; the overload below takes errors collected from several
    /// checks, so a form can show them all at once.
    /// </summary>
    private static ApiOutcome<T> Invalid<T>(string field, string message)
    {
        var errors = new ApiErrors();
        errors.Add(field, message);
        return new ApiOutcome<T>(default!, ApiStatus.Invalid, errors.ToDictionary());
    }

    private static ApiOutcome<T> Invalid<T>(ApiErrors errors)
        => new ApiOutcome<T>(default!, ApiStatus.Invalid, errors.ToDictionary());


#region Chat
    /// <summary>
    /// The caller is removed from the list, so a person never appears as someone to chat with or
    /// invite.
    /// </summary>
    public async Task<IReadOnlyList<PersonDto>> PeopleAsync(CollabCaller caller)
    {
        var people = await chat.ListPeopleAsync();
        return people.Where(p => p.Id != caller.UserId).Select(p => new PersonDto(p.Id, p.Name, p.Email)).ToList();
    }

    public async Task<IReadOnlyList<ChatChannelDto>> ChannelsAsync(CollabCaller caller)
    {
        var channels = await chat.ListChannelsAsync(caller.UserId);
        return channels
            .Select(c => new ChatChannelDto(c.Id, c.Name, c.IsDirect, c.IsEveryone, c.Unread, c.LastMessageUtc))
            .ToList();
    }

    /// <summary>
    /// Membership is checked first, so a channel the caller is not in looks the same as a missing
    /// one. The service returns at most 200 messages, and afterId only filters within those 200.
    /// For example, afterId 0 returns all of them, while afterId equal to the newest id returns an
    /// empty list.
    /// </summary>
    public async Task<ApiOutcome<IReadOnlyList<ChatMessageDto>>> MessagesAsync(CollabCaller caller, int channelId, int afterId = 0)
    {
        if (!await chat.IsMemberAsync(channelId, caller.UserId))
        {
            return NotFound<IReadOnlyList<ChatMessageDto>>();
        }

        var messages = await chat.GetMessagesAsync(channelId, caller.UserId, 200);
        return Ok<IReadOnlyList<ChatMessageDto>>(messages
            .Where(m => m.Id > afterId)
            .Select(m => ToDto(m, caller))
            .ToList());
    }

    public async Task<ApiOutcome<ChatMessageDto>> SendAsync(CollabCaller caller, int channelId, ChatSendRequest request)
    {
        if (await chat.IsMemberAsync(channelId, caller.UserId) == false)
        {
            return NotFound<ChatMessageDto>();
        }

        // Checked after membership, so a non-member gets NotFound even with an empty text. A null
        // result from the service becomes a text-field error rather than an exception.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            return Invalid<ChatMessageDto>("text", "Type a message first.");
        }

        var sent = await chat.SendAsync(channelId, caller.UserId, request.Text);
        return sent == null
            ? Invalid<ChatMessageDto>("text", "The message could not be sent.")
            : Created<ChatMessageDto>(ToDto(sent, caller));
    }

    /// <summary>
    /// Returns the channel id so the client can keep the same shape it gets from opening or
    /// creating a chat.
    /// </summary>
    public async Task<ApiOutcome<ChatOpenedDto>> MarkReadAsync(CollabCaller caller, int channelId)
    {
        if (await chat.IsMemberAsync(channelId, caller.UserId) == false)
        {
            return NotFound<ChatOpenedDto>();
        }

        await chat.MarkReadAsync(channelId, caller.UserId);
        return Ok<ChatOpenedDto>(new ChatOpenedDto(channelId));
    }

    public async Task<ApiOutcome<ChatOpenedDto>> OpenDirectAsync(CollabCaller caller, DirectChatRequest request)
    {
        var people = await chat.ListPeopleAsync();
        // The target must be a known user id; a blank id or an unknown id gives the same userId
        // error.
        if (string.IsNullOrWhiteSpace(request.UserId) || people.All(p => p.Id != request.UserId))
        {
            return Invalid<ChatOpenedDto>("userId", "Pick the person to chat with.");
        }

        var channelId = await chat.OpenDirectAsync(caller.UserId, request.UserId);
        return Ok<ChatOpenedDto>(new ChatOpenedDto(channelId));
    }

    /// <summary>
    /// The name and member checks both run before returning, so one response can carry an error for
    /// each field. Member ids are trimmed of blanks and duplicates first, so ["a", "a", " "] counts
    /// as one member. A list of only blanks fails as empty rather than as unknown.
    /// </summary>
    public async Task<ApiOutcome<ChatOpenedDto>> CreateGroupAsync(CollabCaller caller, ChatGroupRequest request)
    {
        var errors = new ApiErrors();
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            errors.Add("name", "Give the group a name.");
        }
        else if (request.Name.Trim().Length > 100)
        {
            errors.Add("name", "The group name can be at most 100 characters.");
        }

        var people = await chat.ListPeopleAsync();
        var known = people.Select(p => p.Id).ToHashSet();
        var members = (request.MemberIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();

        if (members.Count == 0)
        {
            errors.Add("memberIds", "Pick at least one person for the group.");
        }
        else if (members.Any(id => !known.Contains(id)))
        {
            errors.Add("memberIds", "One of the people picked is not a user of this app.");
        }

        if (errors.Any)
        {
            return Invalid<ChatOpenedDto>(errors);
        }

        var channelId = await chat.CreateGroupAsync(caller.UserId, request.Name, members);
        return Created<ChatOpenedDto>(new ChatOpenedDto(channelId));
    }

    /// <summary>
    /// The last flag is true when the caller sent the message, which lets the client tell its own
    /// messages apart.
    /// </summary>
    private static ChatMessageDto ToDto(ChatMessageView m, CollabCaller caller)
        => new ChatMessageDto(m.Id, m.ChannelId, m.SenderId, m.SenderName, m.Text, m.SentUtc, m.SenderId == caller.UserId);
#endregion


#region Meetings
    /// <summary>The address a meeting is joined at.</summary>
    public static string JoinUrl(CollabCaller caller, string roomKey)
        => $"{caller.BaseUrl.TrimEnd('/')}/meeting/{roomKey}";

    /// <summary>
    /// With no range given, the window runs from the first of last month to the first of the month
    /// three months ahead. Both ends are local midnight converted to UTC. For example, in the fifth
    /// month it covers the first of the fourth month up to, but not including, the first of the
    /// eighth.
    /// </summary>
    public async Task<IReadOnlyList<MeetingDto>> MeetingsAsync(CollabCaller caller, DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        var now = DateTime.Today;
        var firstOfMonth = new DateTime(now.Year, now.Month, 1);
        var from = fromUtc ?? firstOfMonth.AddMonths(-1).ToUniversalTime();
        var to = toUtc ?? firstOfMonth.AddMonths(3).ToUniversalTime();

        var meetings = await this.meetings.ListAsync(caller.UserId, from, to);
        return meetings.Select(v => ToDto(v, caller)).ToList();
    }

    /// <summary>
    /// A missing meeting and one the caller may not see both give NotFound.
    /// </summary>
    public async Task<ApiOutcome<MeetingDto>> MeetingAsync(CollabCaller caller, int id)
    {
        var view = await meetings.GetAsync(id);
        return view == null || MaySee(view, caller) == false
            ? NotFound<MeetingDto>()
            : Ok<MeetingDto>(ToDto(view, caller));
    }

    /// <summary>Everything the meeting form can link to, gathered from each link source.</summary>
    public async Task<IReadOnlyList<MeetingLinkDto>> MeetingLinksAsync()
    {
        // Each link source is searched with no query, and the results are appended in source
        // order.
        var links = new List<MeetingLinkDto>();
        foreach (var source in meetings.LinkSources)
        {
            var found = await source.SearchAsync(null);
            links.AddRange(found.Select(l => new MeetingLinkDto(l.Kind, l.Id, l.Text)));
        }

        return links;
    }

    /// <summary>
    /// An id of 0 creates a meeting; any other id edits one. An edit must be visible to the caller
    /// and made by the organiser or a super admin. Even when a super admin edits, the organiser
    /// stays the stored one. The existing meeting is loaded before validation, so a caller without
    /// rights never sees field errors.
    /// </summary>
    public async Task<ApiOutcome<MeetingSavedDto>> SaveMeetingAsync(CollabCaller caller, int id, MeetingRequest request)
    {
        Meeting? existing = null;
        if (id != 0)
        {
            var current = await meetings.GetAsync(id);
            if (current == null || MaySee(current, caller) == false)
            {
                return NotFound<MeetingSavedDto>();
            }

            if (current.Meeting.OrganizerId != caller.UserId && caller.IsSuperAdmin == false)
            {
                return Invalid<MeetingSavedDto>("title", "Only the organiser can change this meeting.");
            }

            existing = current.Meeting;
        }

        var errors = new ApiErrors();
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            errors.Add("title", "Give the meeting a title.");
        }
        else if (request.Title.Trim().Length > 150)
        {
            errors.Add("title", "The title can be at most 150 characters.");
        }

        if (request.StartUtc == null)
        {
            errors.Add("startUtc", "Enter when the meeting starts.");
        }

        if (request.EndUtc == null)
        {
            errors.Add("endUtc", "Enter when the meeting ends.");
        }
        else if (request.StartUtc != null && request.EndUtc <= request.StartUtc)
        {
            errors.Add("endUtc", "The meeting must end after it starts.");
        }

        if (CollaborationChoices.ReminderMinutes.Contains(request.ReminderMinutes) == false)
        {
            errors.Add("reminderMinutes", "Pick a reminder from the list.");
        }

        var people = await chat.ListPeopleAsync();
        var known = people.Select(p => p.Id).ToHashSet();
        // Blank and duplicate attendee ids are dropped before the known-user check; an empty list
        // is allowed, so a meeting can have no attendees.
        var attendees = (request.AttendeeIds ?? []).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        if (attendees.Any(a => known.Contains(a) == false))
        {
            errors.Add("attendeeIds", "One of the people invited is not a user of this app.");
        }

        if (request.GuestEmails != null && request.GuestEmails.Length > 1000)
        {
            errors.Add("guestEmails", "The guest addresses can be at most 1000 characters.");
        }

        if (errors.Any)
        {
            return Invalid<MeetingSavedDto>(errors);
        }

        // Validation has passed at this point, so Title, StartUtc and EndUtc are non-null. The
        // times are marked as UTC without shifting their value.
        var meeting = new Best.Core.Models.Meeting
        {
            Id = id,
            OrganizerId = existing?.OrganizerId ?? caller.UserId,
            Title = request.Title.Trim(),
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim(),
            StartUtc = DateTime.SpecifyKind(request.StartUtc!.Value, DateTimeKind.Utc),
            EndUtc = DateTime.SpecifyKind(request.EndUtc!.Value, DateTimeKind.Utc),
            ReminderMinutes = request.ReminderMinutes,
            GuestEmails = request.GuestEmails
        };

        // A link is stored only when both a kind and an id are given; link text without them is
        // ignored.
        if (string.IsNullOrWhiteSpace(request.LinkKind) == false && request.LinkId.HasValue)
        {
            meeting.LinkKind = request.LinkKind.Trim();
            meeting.LinkId = request.LinkId.Value;
            meeting.LinkText = request.LinkText;
        }

        // The service returns a note that is passed back to the client next to the meeting. The
        // reload uses meeting.Id rather than id, so an id set on the object during the save is the
        // one read back.
        var note = await this.meetings.SaveAsync(meeting, attendees, caller.BaseUrl);
        var saved = await this.meetings.GetAsync(meeting.Id);
        if (saved == null)
        {
            return NotFound<MeetingSavedDto>();
        }

        var dto = new MeetingSavedDto(ToDto(saved, caller), note);
        return id == 0 ? Created(dto) : Ok(dto);
    }

    /// <summary>An invited person's own answer: accept or decline. The organiser invites; they answer.</summary>
    public async Task<ApiOutcome<MeetingDto>> RespondAsync(CollabCaller caller, int id, MeetingResponseRequest request)
    {
        var view = await meetings.GetAsync(id);
        if (view == null || MaySee(view, caller) == false)
        {
            return NotFound<MeetingDto>();
        }

        // Parsing ignores case, so "accepted" works. Pending is refused because it is not an
        // answer.
        if (Enum.TryParse<AttendeeStatus>(request.Status, true, out var status) == false || status == AttendeeStatus.Pending)
        {
            return Invalid<MeetingDto>("status", "Answer Accepted or Declined.");
        }

        // The organiser cannot answer their own meeting, and a super admin who can see the meeting
        // but is not invited is refused here too.
        if (view.Meeting.OrganizerId == caller.UserId || view.Attendees.All(a => a.UserId != caller.UserId))
        {
            return Invalid<MeetingDto>("status", "Only a person invited to the meeting can accept or decline it.");
        }

        await meetings.RespondAsync(id, caller.UserId, status);
        var updated = await meetings.GetAsync(id);
        return Ok<MeetingDto>(ToDto(updated!, caller));
    }

    /// <summary>
    /// The DTO is built from the view loaded before deletion, so the client still gets the
    /// meeting's details after it is gone.
    /// </summary>
    public async Task<ApiOutcome<MeetingSavedDto>> CancelMeetingAsync(CollabCaller caller, int id)
    {
        var view = await meetings.GetAsync(id);
        if (view == null || MaySee(view, caller) == false)
        {
            return NotFound<MeetingSavedDto>();
        }

        if (view.Meeting.OrganizerId != caller.UserId && caller.IsSuperAdmin == false)
        {
            return Invalid<MeetingSavedDto>("id", "Only the organiser can cancel this meeting.");
        }

        var note = await meetings.DeleteAsync(id, caller.UserId, caller.IsSuperAdmin, caller.BaseUrl);
        return Ok<MeetingSavedDto>(new MeetingSavedDto(ToDto(view, caller), note));
    }

    /// <summary>
    /// A meeting with no calendar entry: a fresh room whose key starts with <c>instant-</c>.
    /// </summary>
    public JoinUrlDto Instant(CollabCaller caller)
    {
        // The room key is "instant-", then the first 12 hex digits of a new GUID, a dash, and at
        // most the first 6 characters of the caller's id. An id of "ab12" is used whole, and an
        // empty id leaves nothing after the dash.
        var room = "instant-" + Guid.NewGuid().ToString("N")[..12] + "-" + caller.UserId[..Math.Min(6, caller.UserId.Length)];
        return new JoinUrlDto(JoinUrl(caller, room));
    }

    /// <summary>
    /// Super admins see every meeting; anyone else must be the organiser or on the attendee list.
    /// </summary>
    private static bool MaySee(MeetingView view, CollabCaller caller)
        => caller.IsSuperAdmin
            || view.Meeting.OrganizerId == caller.UserId
            || view.Attendees.Any(a => a.UserId == caller.UserId);

    /// <summary>
    /// The caller's own status is "Organiser", their attendee status as text, or "-" when they are
    /// neither. The edit flag is true for the organiser or a super admin, matching the checks in
    /// SaveMeetingAsync and CancelMeetingAsync.
    /// </summary>
    private static MeetingDto ToDto(MeetingView v, CollabCaller caller)
    {
        var m = v.Meeting;
        var organiser = m.OrganizerId == caller.UserId;
        var my = organiser ? "Organiser" : (v.Attendees.FirstOrDefault(a => a.UserId == caller.UserId)?.Status.ToString() ?? "-");

        return new MeetingDto(m.Id, m.Title, m.Description,
            DateTime.SpecifyKind(m.StartUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(m.EndUtc, DateTimeKind.Utc),
            m.OrganizerId, v.OrganizerName, m.ReminderMinutes, m.GuestEmails, m.LinkKind, m.LinkId, m.LinkText,
            my, organiser || caller.IsSuperAdmin, JoinUrl(caller, m.RoomKey),
            v.Attendees.Select(a => new MeetingAttendeeDto(a.UserId, a.Name, a.Email, a.Status.ToString())).ToList());
    }
#endregion


#region Tickets
    /// <summary>
    /// What a person may do on the tickets page, and who is on the team to assign to.
    /// The team list is only fetched for support people: the others raise tickets and
    /// have nothing to assign, so there is nothing to fetch for them.
    /// </summary>
    public async Task<TicketAccessDto> TicketAccessAsync(CollabCaller caller)
    {
        // Both conditions are needed: a support caller still gets an empty list when no presence
        // service was given.
        var team = caller.IsSupport && presence != null
            ? (await presence.ListEngineersAsync()).Select(e => new PersonDto(e.UserId, e.Name, null)).ToList()
            : new List<PersonDto>();

        return new TicketAccessDto(caller.IsSupport, caller.IsSuperAdmin, team);
    }

    public async Task<ApiOutcome<IReadOnlyList<TicketDto>>> TicketsAsync(CollabCaller caller, string? view)
    {
        // A blank view means "mine", and the value is trimmed and lower-cased, so " Queue "
        // becomes "queue". The role check runs before any listing, so a non-support caller asking
        // for the queue gets an error and the queue is never read.
        var which = string.IsNullOrWhiteSpace(view) ? "mine" : view.Trim().ToLowerInvariant();
        if ((which == "queue" || which == "closed") && caller.IsSupport == false)
        {
            return Invalid<IReadOnlyList<TicketDto>>("view", "Only the support team sees the queue.");
        }

        // An unknown view maps to an empty list here, and the check below turns it into an Invalid
        // outcome instead of an empty Ok.
        var rows = which switch
        {
            "mine" => await tickets.ListMineAsync(caller.UserId),
            "queue" => await tickets.ListQueueAsync(),
            "closed" => await tickets.ListClosedAsync(50),
            _ => (IReadOnlyList<TicketRow>)[]
        };

        return which == "mine" || which == "queue" || which == "closed"
            ? Ok<IReadOnlyList<TicketDto>>(rows.Select(ToDto).ToList())
            : Invalid<IReadOnlyList<TicketDto>>("view", "Ask for mine, queue or closed.");
    }

    /// <summary>How well the answers to a closed ticket were received, per engineer.</summary>
    public async Task<ApiOutcome<IReadOnlyList<TicketFeedbackDto>>> TicketFeedbackAsync(CollabCaller caller)
    {
        // Only support callers get the per-engineer closed count and average rating; anyone else
        // gets a view error.
        return caller.IsSupport == false
            ? Invalid<IReadOnlyList<TicketFeedbackDto>>("view", "Only the support team sees the feedback.")
            : Ok<IReadOnlyList<TicketFeedbackDto>>((await tickets.FeedbackSummaryAsync())
                .Select(l => new TicketFeedbackDto(l.EngineerName, l.Closed, l.AverageRating))
                .ToList());
    }

    
    /// <summary>
    /// GetAsync is given the caller's id and support flag and returns null when there is no ticket
    /// or the caller may not see it; both cases give NotFound.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> TicketAsync(CollabCaller caller, int id)
    {
        var detail = await tickets.GetAsync(id, caller.UserId, caller.IsSupport);
        return detail == null
            ? NotFound<TicketDetailDto>()
            : Ok<TicketDetailDto>(ToDto(detail, caller));
    }

    /// <summary>
    /// The subject is trimmed for the length check, while the description is measured untrimmed. A
    /// blank priority keeps Normal.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> RaiseTicketAsync(CollabCaller caller, TicketRequest request)
    {
        var errors = new ApiErrors();
        if (string.IsNullOrWhiteSpace(request.Subject))
        {
            errors.Add("subject", "Give the ticket a subject.");
        }
        else if (request.Subject.Trim().Length > 150)
        {
            errors.Add("subject", "The subject can be at most 150 characters.");
        }

        if (request.Description != null && request.Description.Length > 4000)
        {
            errors.Add("description", "The description can be at most 4000 characters.");
        }

        var priority = TicketPriority.Normal;
        // Enum.TryParse ignores case here; on failure the error lists the accepted choices.
        if (string.IsNullOrWhiteSpace(request.Priority) == false
            && Enum.TryParse(request.Priority.Trim(), true, out priority) == false)
        {
            errors.Add("priority", $"'{request.Priority}' is not one of: {string.Join(", ", CollaborationChoices.TicketPriorities)}.");
        }

        if (errors.Any)
        {
            return Invalid<TicketDetailDto>(errors);
        }

        // The subject and description go to the service as received. The new ticket is then read
        // back through GetAsync so the response includes the comments and queue position.
        var ticket = await tickets.CreateAsync(caller.UserId, request.Subject, request.Description, priority);
        var detail = await tickets.GetAsync(ticket.Id, caller.UserId, caller.IsSupport);
        return Created<TicketDetailDto>(ToDto(detail!, caller));
    }

    /// <summary>
    /// Empty text is refused before the ticket is loaded. The internal flag is passed on with the
    /// caller's support flag, and the service decides what that combination allows. A false result
    /// from the service becomes the closed-ticket message.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> CommentAsync(CollabCaller caller, int id, TicketCommentRequest request)
        => string.IsNullOrWhiteSpace(request.Text)
            ? Invalid<TicketDetailDto>("text", "Type a reply first.")
            : await ActAsync(caller, id, () => tickets.AddCommentAsync(id, caller.UserId, caller.IsSupport, request.Text, request.Internal), "text", "A closed ticket takes no more replies.");

    /// <summary>Support takes the ticket; nobody else may.</summary>
    public async Task<ApiOutcome<TicketDetailDto>> TakeAsync(CollabCaller caller, int id)
        => await TeamAsync(caller, id, () => tickets.TakeAsync(id, caller.UserId), "This ticket is closed.");

    /// <summary>
    /// The engineer id is checked only for being blank here; whether it names a real engineer is
    /// left to the service, whose false result becomes the closed message.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> AssignAsync(CollabCaller caller, int id, TicketAssignRequest request)
        => string.IsNullOrWhiteSpace(request.UserId)
            ? Invalid<TicketDetailDto>("userId", "Pick the engineer.")
            : await TeamAsync(caller, id, () => tickets.AssignAsync(id, request.UserId!, caller.UserId), "This ticket is closed.");

    /// <summary>
    /// Both setting and clearing the waiting flag go through the same support-only path.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> WaitingAsync(CollabCaller caller, int id, TicketWaitingRequest request)
        => await TeamAsync(caller, id, () => tickets.SetWaitingAsync(id, request.Waiting), "Only a ticket being worked on can wait for the person's reply.");

    /// <summary>
    /// Resolving needs a note; the support check comes after it, so a non-support caller with an
    /// empty note gets the note error first.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> ResolveAsync(CollabCaller caller, int id, TicketNoteRequest request)
        => string.IsNullOrWhiteSpace(request.Note)
            ? Invalid<TicketDetailDto>("note", "Write what was done.")
            : await TeamAsync(caller, id, () => tickets.ResolveAsync(id, caller.UserId, request.Note), "This ticket is already resolved or closed.");

    /// <summary>
    /// The rating must be 1 to 5 inclusive; 0 or 6 is refused before the ticket is loaded. A false
    /// result from the service is reported as the requester-only message.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> AcceptAsync(CollabCaller caller, int id, TicketAcceptRequest request)
        => request.Rating < 1 || request.Rating > 5
            ? Invalid<TicketDetailDto>("rating", "Rate the answer from 1 to 5.")
            : await ActAsync(caller, id, () => tickets.AcceptAsync(id, caller.UserId, request.Rating, request.Feedback), "rating", "Only the person who raised it can accept a resolved ticket.");

    /// <summary>
    /// Sending a ticket back needs a note saying what is still unsolved. A false result from the
    /// service becomes the requester-only message.
    /// </summary>
    public async Task<ApiOutcome<TicketDetailDto>> ReopenAsync(CollabCaller caller, int id, TicketNoteRequest request)
        => string.IsNullOrWhiteSpace(request.Note)
            ? Invalid<TicketDetailDto>("note", "Say what is still not solved.")
            : await ActAsync(caller, id, () => tickets.ReopenAsync(id, caller.UserId, request.Note), "note", "Only the person who raised it can send back a resolved ticket.");

    /// <summary>Only a Super Admin closes without the person's own answer.</summary>
    public Task<ApiOutcome<TicketDetailDto>> ForceCloseAsync(CollabCaller caller, int id)
        => caller.IsSuperAdmin == false
            ? Task.FromResult(Invalid<TicketDetailDto>("id", "Only a Super Admin can close a ticket without the person's answer."))
            : ActAsync(caller, id, () => tickets.ForceCloseAsync(id), "id", "This ticket is already closed.");

    /// <summary>
    /// Support-only actions all report under the "id" field. A non-support caller is refused before
    /// the ticket is even loaded.
    /// </summary>
    private Task<ApiOutcome<TicketDetailDto>> TeamAsync(CollabCaller caller, int id, Func<Task<bool>> action, string refused)
        => caller.IsSupport
            ? ActAsync(caller, id, action, "id", refused)
            : Task.FromResult(Invalid<TicketDetailDto>("id", "Only the support team can do this."));

    /// <summary>
    /// Every ticket action runs here. First the ticket is loaded to confirm the caller may see it
    /// (NotFound if not). Then the action runs, and a false result becomes the refused message
    /// under the given field. Last, the ticket is read again so the response shows its new state.
    /// </summary>
    private async Task<ApiOutcome<TicketDetailDto>> ActAsync(CollabCaller caller, int id, Func<Task<bool>> action, string field, string refused)
    {
        var detail = await tickets.GetAsync(id, caller.UserId, caller.IsSupport);
        if (detail == null)
        {
            return NotFound<TicketDetailDto>();
        }

        var done = await action();
        if (done == false)
        {
            return Invalid<TicketDetailDto>(field, refused);
        }

        var updated = await tickets.GetAsync(id, caller.UserId, caller.IsSupport);
        return Ok<TicketDetailDto>(ToDto(updated!, caller));
    }

    /// <summary>
    /// The status appears twice: as the enum name and as display text from TicketsStatus. Stored
    /// times are marked as UTC without changing their value.
    /// </summary>
    private static TicketDto ToDto(TicketRow row)
    {
        var t = row.Ticket;
        return new TicketDto(t.Id, row.Number, t.Subject, t.Description,
            t.Priority.ToString(), t.Status.ToString(),
            Best.Core.Components.Pages.Collaboration.TicketsStatus.Text(t.Status),
            t.RequesterId, row.RequesterName, t.AssigneeId, row.AssigneeName,
            DateTime.SpecifyKind(t.CreatedUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(t.UpdatedUtc, DateTimeKind.Utc),
            t.ResolutionNote, t.Rating, t.Feedback, t.ReopenCount);
    }

    /// <summary>
    /// Each comment carries its internal flag. The final flag is true when the caller raised the
    /// ticket, so the client knows whether to offer accept and reopen.
    /// </summary>
    private static TicketDetailDto ToDto(TicketDetail detail, CollabCaller caller)
        => new TicketDetailDto(
            ToDto(detail.Row),
            detail.Comments.Select(c => new TicketCommentDto(c.Id, c.AuthorName, c.IsSupport, c.Text, c.IsInternal,
                DateTime.SpecifyKind(c.CreatedUtc, DateTimeKind.Utc))).ToList(),
            detail.QueuePosition,
            detail.Row.Ticket.RequesterId == caller.UserId);
#endregion
}
