/*
 * Comment text plus a flag that defaults to false, so comments are non-internal unless set.
 */
namespace Best.Api.Contracts;

public sealed record TicketCommentRequest(string Text, bool Internal = false);
