using System.Collections.Concurrent;
using System.Security.Claims;
using Best.Core.Data;
using Best.Core.Models;
using Best.Core.Tenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Modules;

/// <summary>
/// Which role may open which page. A page opens to the roles it names until a switch on the access
/// page grants or withdraws it for a role; a locked (legacy) page keeps its own roles. SuperAdmin
/// opens every page, so no switch can lock the administrator out. The switches are read once
/// (per tenant) by <see cref="EnsureLoadedAsync"/> and kept.
/// </summary>
public sealed class PageAccessService(IDbContextFactory<CoreDbContext> factory)
{
    public const string PolicyName = "PageAccess";
    public const string SuperAdmin = "SuperAdmin";

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<(string Route, string Role), bool>> grants = new();

    private ConcurrentDictionary<(string Route, string Role), bool>? Loaded => grants.GetValueOrDefault(TenantCache.Key("page-access"));

    public async Task EnsureLoadedAsync()
    {
        if (Loaded is not null) return;
        await using var context = await factory.CreateDbContextAsync();
        var rows = await context.Set<PageGrant>().AsNoTracking().ToListAsync();
        var loaded = new ConcurrentDictionary<(string, string), bool>(
            rows.Select(r => KeyValuePair.Create(Key(r.Route, r.Role), r.Allowed)));
        grants.TryAdd(TenantCache.Key("page-access"), loaded);
    }

    /// <summary>Whether the role may open the page.</summary>
    public bool RoleAllows(string role, ModulePage page)
    {
        if (page.IsDivider) return false;
        if (string.Equals(role, SuperAdmin, StringComparison.OrdinalIgnoreCase)) return true;
        var named = page.RoleList.Contains(role, StringComparer.OrdinalIgnoreCase);
        if (page.Locked) return named;
        return Loaded is { } loaded && loaded.TryGetValue(Key(page.Route, role), out var allowed) ? allowed : named;
    }

    /// <summary>Whether the signed-in user, through any of their roles, may open the page.</summary>
    public bool CanOpen(ClaimsPrincipal user, ModulePage page) =>
        user.Identity?.IsAuthenticated == true
        && user.FindAll(user.Identities.FirstOrDefault()?.RoleClaimType ?? ClaimTypes.Role).Any(c => RoleAllows(c.Value, page));

    /// <summary>The pages the user may open, with the headings kept in place for the menu.</summary>
    public IEnumerable<ModulePage> Visible(ClaimsPrincipal user, IEnumerable<ModulePage> pages) =>
        pages.Where(p => p.IsDivider || CanOpen(user, p));

    /// <summary>Grants or withdraws the page for the role; a locked page is not switched.</summary>
    public async Task SetAsync(ModulePage page, string role, bool allowed)
    {
        if (page.Locked || page.IsDivider) return;
        await EnsureLoadedAsync();
        await using var context = await factory.CreateDbContextAsync();
        var row = await context.Set<PageGrant>().FirstOrDefaultAsync(g => g.Route == page.Route && g.Role == role);
        if (row is null) context.Add(new PageGrant { Route = page.Route, Role = role, Allowed = allowed });
        else row.Allowed = allowed;
        await context.SaveChangesAsync();
        Loaded![Key(page.Route, role)] = allowed;
    }

    private static (string, string) Key(string route, string role) => (route.ToLowerInvariant(), role.ToLowerInvariant());
}

/// <summary>The "PageAccess" policy's requirement: the page being opened must be one the user may open.</summary>
public sealed class PageAccessRequirement : IAuthorizationRequirement;

/// <summary>
/// Decides the "PageAccess" policy: finds the module page at the address being opened (a request's
/// path, or a routed component's route) and asks <see cref="PageAccessService"/>. A page no module
/// lists (a print page reached from a listed page's grid) opens to SuperAdmin only.
/// </summary>
public sealed class PageAccessHandler(ModuleRegistry registry, PageAccessService access) : AuthorizationHandler<PageAccessRequirement>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PageAccessRequirement requirement)
    {
        var routes = context.Resource switch
        {
            HttpContext http => [http.Request.Path.Value ?? "/"],
            RouteData route => route.PageType.GetCustomAttributes(typeof(RouteAttribute), true)
                .Cast<RouteAttribute>().Select(r => r.Template).ToArray(),
            _ => Array.Empty<string>()
        };
        await access.EnsureLoadedAsync();
        if (context.User.IsInRole(PageAccessService.SuperAdmin)) context.Succeed(requirement);
        else if (routes.Select(registry.FindPage).Any(page => page is not null && access.CanOpen(context.User, page)))
            context.Succeed(requirement);
    }
}

/// <summary>The Modules table's enabled rows, read once a minute at most (per tenant).</summary>
public sealed class ModuleCache(IDbContextFactory<CoreDbContext> factory, TimeProvider clock)
{
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, (DateTimeOffset Read, IReadOnlyList<Module> Rows)> cache = new();

    /// <summary>The enabled modules that this build registered.</summary>
    public async Task<IReadOnlyList<Module>> GetEnabledRegisteredAsync(ModuleRegistry registry)
    {
        var key = TenantCache.Key("modules");
        if (!cache.TryGetValue(key, out var entry) || clock.GetUtcNow() - entry.Read > Keep)
        {
            await using var context = await factory.CreateDbContextAsync();
            entry = (clock.GetUtcNow(), await context.Modules.AsNoTracking().Where(m => m.IsEnabled).ToListAsync());
            cache[key] = entry;
        }
        return entry.Rows.Where(m => registry.Find(m.Key) is not null).ToList();
    }

    /// <summary>Forgets the rows, so a module switched on or off shows at once.</summary>
    public void Invalidate() => cache.Clear();
}
