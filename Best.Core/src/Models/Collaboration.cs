using System.ComponentModel.DataAnnotations;
using Best.Core.Collaboration;
using Best.Core.Support;

namespace Best.Core.Models;

/// <summary>A meeting on the calendar, organised by one user, with a room to join it in.</summary>
public class Meeting
{
    public int Id { get; set; }

    [Required, StringLength(450)]
    public string OrganizerId { get; set; } = string.Empty;

    [Required, StringLength(150)]
    public string Title { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Description { get; set; }

    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public int ReminderMinutes { get; set; }

    [StringLength(1000)]
    public string? GuestEmails { get; set; }

    [StringLength(50)]
    public string? LinkKind { get; set; }
    public int? LinkId { get; set; }

    [StringLength(300)]
    public string? LinkText { get; set; }

    [Required, StringLength(64)]
    public string RoomKey { get; set; } = string.Empty;
}

/// <summary>A user invited to a meeting, and their answer.</summary>
public class MeetingAttendee
{
    public int Id { get; set; }
    public int MeetingId { get; set; }

    [Required, StringLength(450)]
    public string UserId { get; set; } = string.Empty;

    public AttendeeStatus Status { get; set; }
}

/// <summary>A chat channel: everyone's, a direct chat between two users, or a named group.</summary>
public class ChatChannel
{
    public int Id { get; set; }

    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public bool IsEveryone { get; set; }
    public bool IsDirect { get; set; }

    /// <summary>For a direct chat: the two user ids, in order, so the pair has one channel.</summary>
    [StringLength(901)]
    public string? DirectKey { get; set; }

    public DateTime CreatedUtc { get; set; }
}

/// <summary>A user in a channel, and the last message they have read there.</summary>
public class ChatMember
{
    public int Id { get; set; }
    public int ChannelId { get; set; }

    [Required, StringLength(450)]
    public string UserId { get; set; } = string.Empty;

    public int LastReadPostId { get; set; }
}

/// <summary>A message sent to a channel.</summary>
public class ChatPost
{
    public int Id { get; set; }
    public int ChannelId { get; set; }

    [Required, StringLength(450)]
    public string SenderId { get; set; } = string.Empty;

    [Required, StringLength(2000)]
    public string Text { get; set; } = string.Empty;

    public DateTime SentUtc { get; set; }
}

/// <summary>A support ticket a user raised.</summary>
public class Ticket
{
    public int Id { get; set; }

    [Required, StringLength(150)]
    public string Subject { get; set; } = string.Empty;

    [StringLength(4000)]
    public string Description { get; set; } = string.Empty;

    public TicketPriority Priority { get; set; } = TicketPriority.Normal;
    public TicketStatus Status { get; set; } = TicketStatus.Open;

    [Required, StringLength(450)]
    public string RequesterId { get; set; } = string.Empty;

    [StringLength(450)]
    public string? AssigneeId { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }

    [StringLength(4000)]
    public string? ResolutionNote { get; set; }

    public int? Rating { get; set; }

    [StringLength(2000)]
    public string? Feedback { get; set; }

    public int ReopenCount { get; set; }
}

/// <summary>A reply on a ticket; an internal one only the support team sees.</summary>
public class TicketComment
{
    public int Id { get; set; }
    public int TicketId { get; set; }

    [Required, StringLength(450)]
    public string AuthorId { get; set; } = string.Empty;

    public bool IsSupport { get; set; }

    [Required, StringLength(4000)]
    public string Text { get; set; } = string.Empty;

    public bool IsInternal { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>Someone asking for a demonstration of the product.</summary>
public class DemoRequest
{
    public int Id { get; set; }

    [Required, StringLength(200)]
    public string Company { get; set; } = string.Empty;

    [StringLength(50)]
    public string Phone { get; set; } = string.Empty;

    [StringLength(100)]
    public string City { get; set; } = string.Empty;

    [StringLength(256)]
    public string Email { get; set; } = string.Empty;

    [StringLength(450)]
    public string? UserId { get; set; }

    public DateTime RequestedUtc { get; set; }
}
