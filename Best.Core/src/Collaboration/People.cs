using Best.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Collaboration;

/// <summary>A user as collaboration shows them.</summary>
public sealed record Person(string Id, string Name, string Email);

internal static class People
{
    /// <summary>Every user, by id, named by their user name (their address when they have none).</summary>
    public static async Task<Dictionary<string, Person>> AllAsync(CoreDbContext context) =>
        (await context.Users.AsNoTracking().Select(u => new { u.Id, u.UserName, u.Email }).ToListAsync())
        .ToDictionary(u => u.Id, u => new Person(u.Id, u.UserName ?? u.Email ?? u.Id, u.Email ?? string.Empty));

    public static string NameOf(this Dictionary<string, Person> people, string? id) =>
        id is not null && people.TryGetValue(id, out var person) ? person.Name : string.Empty;
}
