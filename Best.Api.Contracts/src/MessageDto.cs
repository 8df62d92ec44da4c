/*
 * Immutable record types that carry chat messages, chat requests and meeting attendee data between
 * the API and its callers.
 */
namespace Best.Api.Contracts;

public sealed record ChatMessageDto(
    int Id,
    int ChannelId,
    string SenderId,
    string SenderName,
    string Text,
    DateTime SentUtc,
    bool Mine);

public sealed record ChatSendRequest(string Text);

public sealed record DirectChatRequest(string UserId);

/// <summary>
/// Record equality compares MemberIds by array reference, so two requests with identical member
/// lists are still unequal.
/// </summary>
public sealed record ChatGroupRequest(string Name, string[] MemberIds);

public sealed record ChatOpenedDto(int ChannelId);

public sealed record MeetingAttendeeDto(string UserId, string Name, string Email, string Status);
