/*
 * Immutable record wrapping a single note string, with no defaults or validation here.
 */
namespace Best.Api.Contracts;

public sealed record TicketNoteRequest(string Note);
