/*
 * Subject is required; description defaults to null and priority to "Normal", which matches an
 * entry in CollaborationChoices.TicketPriorities.
 */
namespace Best.Api.Contracts;

public sealed record TicketRequest(string Subject, string? Description = null, string Priority = "Normal");
