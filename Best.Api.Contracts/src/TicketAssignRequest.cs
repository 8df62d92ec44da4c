/*
 * Immutable record holding only the user id string for a ticket assignment.
 */
namespace Best.Api.Contracts;

public sealed record TicketAssignRequest(string UserId);
