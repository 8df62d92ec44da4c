/*
 * Carries one required boolean with no default, so every caller must state the waiting value
 * explicitly.
 */
namespace Best.Api.Contracts;

public sealed record TicketWaitingRequest(bool Waiting);
