/*
 * Per-engineer summary: name, a whole-number closed count, and a fractional average rating.
 */
namespace Best.Api.Contracts;

public sealed record TicketFeedbackDto(string EngineerName, int Closed, double AverageRating);
