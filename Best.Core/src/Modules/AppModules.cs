using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Core.Modules;

/// <summary>A module of the application: its menu entry, its pages and home sections, its services and databases.</summary>
public interface IAppModule
{
    string Key { get; }
    string Caption { get; }
    string Description { get; }
    string Route { get; }
    string Icon { get; }
    int SortOrder { get; }

    /// <summary>The module's pages in menu order, with group headings between them.</summary>
    IReadOnlyList<ModulePage> Pages { get; }

    IReadOnlyList<HomeSection> HomeSections { get; }

    /// <summary>The contexts whose databases the host migrates at start.</summary>
    IReadOnlyList<Type> DbContextTypes { get; }

    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>Endpoints of the module's own beyond its pages; none unless a module maps some.</summary>
    void MapEndpoints(IEndpointRouteBuilder endpoints) { }
}

/// <summary>
/// A page on a module's menu, with the roles that may open it (comma-separated) and the words
/// that find it in the search; or a group heading (<see cref="Group"/>). A legacy page is
/// <see cref="Locked"/>: only its own roles open it, whatever is switched on the access page.
/// </summary>
public sealed class ModulePage(string caption, string description, string route, string icon, string roles,
    bool legacy = false, string? search = null)
{
    public string Caption { get; } = caption;
    public string Description { get; } = description;
    public string Route { get; } = route;
    public string Icon { get; } = icon;
    public string Roles { get; } = roles;
    public string? Search { get; } = search;
    public bool Locked { get; } = legacy;

    /// <summary>A heading or separator on the menu rather than a page.</summary>
    public bool IsDivider { get; private init; }

    /// <summary>A heading that names the pages after it.</summary>
    public bool IsGroup { get; private init; }

    public static ModulePage Group(string caption) =>
        new(caption, string.Empty, string.Empty, string.Empty, string.Empty) { IsDivider = true, IsGroup = true };

    /// <summary>The roles the page names.</summary>
    public IEnumerable<string> RoleList =>
        Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>A section a module adds to the home page, for the given roles, in order.</summary>
public sealed record HomeSection(string Key, Type Component, string Roles, int Order);

/// <summary>A link on the Administration page.</summary>
public sealed record AdminLink(string Caption, string Route, string Icon, string Roles, string? Description);

/// <summary>The modules and administration links this build registered.</summary>
public sealed class ModuleRegistry(IReadOnlyList<IAppModule> modules, IReadOnlyList<AdminLink> adminLinks)
{
    public IReadOnlyList<IAppModule> Modules { get; } = modules.OrderBy(m => m.SortOrder).ToList();

    public IReadOnlyList<AdminLink> AdminLinks { get; } = adminLinks;

    public IAppModule? Find(string key) =>
        Modules.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<ModulePage> PagesFor(string key) => Find(key)?.Pages ?? [];

    /// <summary>Every page of every module, headings left out.</summary>
    public IEnumerable<(IAppModule Module, ModulePage Page)> AllPages() =>
        Modules.SelectMany(m => m.Pages.Where(p => !p.IsDivider).Select(p => (m, p)));

    /// <summary>
    /// The page at a path: the page of that route, else the page whose route the path continues
    /// ("/contracting/projects/5" is the Projects page); null when no page has it.
    /// </summary>
    public ModulePage? FindPage(string path)
    {
        var wanted = Normal(path);
        ModulePage? best = null;
        foreach (var (_, page) in AllPages())
        {
            var route = Normal(page.Route);
            if (route == "/" || route.Length == 0) continue;
            if (string.Equals(wanted, route, StringComparison.OrdinalIgnoreCase)) return page;
            if (wanted.StartsWith(route + "/", StringComparison.OrdinalIgnoreCase) && (best is null || route.Length > Normal(best.Route).Length))
                best = page;
        }
        return best;
    }

    private static string Normal(string route)
    {
        var path = route.Split('?', '#')[0].Trim();
        return "/" + path.Trim('/');
    }
}
