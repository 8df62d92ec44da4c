/*
 * Immutable record types for ticket data exchanged by the API: a ticket, its comments, a detail
 * view that combines them, access flags with an engineer list, and a join URL. Records compare by
 * value.
 */
using System;
using System.Collections.Generic;

namespace Best.Api.Contracts;

public sealed record JoinUrlDto(string JoinUrl);

/// <summary>
/// AssigneeId, ResolutionNote, Rating and Feedback are nullable, but AssigneeName is not.
/// </summary>
public sealed record TicketDto(
    int Id,
    string Number,
    string Subject,
    string Description,
    string Priority,
    string Status,
    string StatusText,
    string RequesterId,
    string RequesterName,
    string? AssigneeId,
    string AssigneeName,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    string? ResolutionNote,
    int? Rating,
    string? Feedback,
    int ReopenCount);

public sealed record TicketCommentDto(
    int Id,
    string AuthorName,
    bool IsSupport,
    string Text,
    bool IsInternal,
    DateTime CreatedUtc);

public sealed record TicketDetailDto(
    TicketDto Ticket,
    IReadOnlyList<TicketCommentDto> Comments,
    int QueuePosition,
    bool IsRequester);

public sealed record TicketAccessDto(
    bool IsSupport,
    bool IsSuperAdmin,
    IReadOnlyList<PersonDto> Engineers);
