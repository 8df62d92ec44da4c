/*
 * Record carrying a person's string identifier, display name and email address.
 */
namespace Best.Api.Contracts;

public sealed record PersonDto(string Id, string Name, string Email);
