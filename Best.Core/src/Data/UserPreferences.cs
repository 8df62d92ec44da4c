using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Data;

/// <summary>Each user's preferences, read from the core database once and then kept.</summary>
public sealed class UserPreferencesCache(IDbContextFactory<CoreDbContext> factory)
{
    private readonly ConcurrentDictionary<string, UserPreference> cache = new();

    /// <summary>The user's preferences; a user who chose nothing gets the defaults.</summary>
    public async Task<UserPreference> GetAsync(string userId)
    {
        if (cache.TryGetValue(userId, out var known)) return known;
        await using var context = await factory.CreateDbContextAsync();
        var stored = await context.UserPreferences.AsNoTracking().FirstOrDefaultAsync(p => p.UserId == userId)
            ?? new UserPreference { UserId = userId };
        return cache.GetOrAdd(userId, stored);
    }
}

/// <summary>The colours of the site's themes.</summary>
public static partial class ThemeSkins
{
    /// <summary>The purple of the standard theme.</summary>
    private const string DefaultBrandColor = "#5F368D";

    /// <summary>
    /// The colour a theme brands printed documents with: a theme given as a colour (#RRGGBB) is
    /// that colour, any other the standard purple.
    /// </summary>
    public static string BrandColor(string? theme) =>
        theme is not null && HexColor().IsMatch(theme.Trim()) ? theme.Trim().ToUpperInvariant() : DefaultBrandColor;

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();
}
