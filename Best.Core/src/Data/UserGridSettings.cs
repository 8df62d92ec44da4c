using System.Collections.Concurrent;
using System.Globalization;
using Best.Core.Models;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Data;

/// <summary>
/// How many rows a user's grids show a page, kept per user in the core database's settings (the
/// key <c>GridPageSize:&lt;user id&gt;</c>) and read once, then kept. A user not known, or one who
/// never chose, gets <see cref="DefaultPageSize"/>.
/// </summary>
public sealed class UserGridSettings(IDbContextFactory<CoreDbContext> factory)
{
    public const int DefaultPageSize = 25;

    private readonly ConcurrentDictionary<string, int> sizes = new();

    public async Task<int> GetPageSizeAsync(string? userId)
    {
        if (string.IsNullOrEmpty(userId)) return DefaultPageSize;
        var key = Key(userId);
        if (sizes.TryGetValue(TenantCache.Key(key), out var known)) return known;
        await using var context = await factory.CreateDbContextAsync();
        var stored = await context.Set<AppSetting>().AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync();
        var size = int.TryParse(stored, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : DefaultPageSize;
        return sizes.GetOrAdd(TenantCache.Key(key), size);
    }

    /// <summary>Keeps the user's choice; sizes below one are not kept.</summary>
    public async Task SetPageSizeAsync(string? userId, int size)
    {
        if (string.IsNullOrEmpty(userId) || size < 1) return;
        var key = Key(userId);
        await using var context = await factory.CreateDbContextAsync();
        var row = await context.Set<AppSetting>().FirstOrDefaultAsync(s => s.Key == key);
        if (row is null) context.Add(new AppSetting { Key = key, Value = size.ToString(CultureInfo.InvariantCulture) });
        else row.Value = size.ToString(CultureInfo.InvariantCulture);
        await context.SaveChangesAsync();
        sizes[TenantCache.Key(key)] = size;
    }

    private static string Key(string userId) => "GridPageSize:" + userId;
}
