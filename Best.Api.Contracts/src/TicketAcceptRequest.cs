/*
 * Acceptance payload where omitted fields default to a rating of 5 and no feedback.
 */
namespace Best.Api.Contracts;

public sealed record TicketAcceptRequest(int Rating = 5, string? Feedback = null);
