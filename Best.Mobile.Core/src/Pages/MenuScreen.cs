using Best.Api.Contracts;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;

namespace Best.Mobile.Core.Pages;

/// <summary>One screen in a module's menu: a caption, a description under it, the icon, and its route.
/// Native is the device's own editor for entities that have one; anything else is the web client's version of the same page, reached
/// through its route. DividerBefore and Group follow the web menu's layout.</summary>
public sealed record MenuScreen(string Caption, string Description, string Icon, string Route, EntityDef? Native, bool DividerBefore = false, string? Group = null)
{
    public bool IsWeb => Native is null;
}

public static class ModuleMenu
{
    /// <summary>The screens the server's menu lists for a module, in the server's order. A page whose route matches an entity of this build
    /// opens the device's own editor, named and iconed from that entity; any other page is a web page as the server describes it.
    /// With no menu at all, every entity the person may open is listed; with a menu that lacks the module, nothing is.</summary>
    public static IReadOnlyList<MenuScreen> Screens(IReadOnlyList<MenuModuleDto>? menu, string moduleKey, IReadOnlyList<EntityDef> entities, Func<string, bool> canOpen)
    {
        var module = menu?.FirstOrDefault(m => string.Equals(m.Key, moduleKey, StringComparison.OrdinalIgnoreCase));
        if (module is null)
            return menu is null ? entities.Where(d => d.Route is null || canOpen(d.Route)).Select(d => new MenuScreen(d.Plural, d.Description, d.Icon, d.Route ?? string.Empty, d)).ToList() : [];
        return module.Pages.Select(page =>
        {
            // Only the first entity whose route matches is used. For a native page, the page's
            // route is kept while the caption and icon come from the entity.
            var native = entities.FirstOrDefault(d => SameRoute(d.Route, page.Route));
            return native is not null ? new MenuScreen(native.Plural, native.Description, native.Icon, page.Route, native, page.DividerBefore, page.Group) : new MenuScreen(page.Caption, page.Description, page.Icon, page.Route, null, page.DividerBefore, page.Group);
        }).ToList();
    }

    /// <summary>Bands a flat list into the runs of a shared group - the web menu's own headers - taking the items already in order rather
    /// than sorting, so the server's order is what shows and an ungrouped item between two groups keeps its place.</summary>
    public static IReadOnlyList<(string Key, IReadOnlyList<T> Items)> Sections<T>(IEnumerable<T> items, Func<T, string?> groupOf)
    {
        var sections = new List<(string Key, IReadOnlyList<T> Items)>();
        List<T>? current = null;
        string? key = null;
        foreach (var item in items)
        {
            var group = groupOf(item);
            // Groups are compared with case mattering. A change of group, null included, starts a
            // new section, so A, B, A gives three sections.
            if (current is null || !string.Equals(group, key, StringComparison.Ordinal))
            {
                current = [];
                key = group;
                sections.Add((group, current));
            }
            current.Add(item);
        }
        return sections;
    }

    public static bool SameRoute(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a.Split('?')[0].TrimEnd('/'), b.Split('?')[0].TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<MenuScreen> Screens(SessionService session, string moduleKey, IReadOnlyList<EntityDef> entities) =>
        Screens(session.Menu, moduleKey, entities, session.CanOpen);

    /// <summary>Which modules belong on the startup screen and in what order: the server's menu order, using the module this build has
    /// for a key and a web module for any other. null (no menu was ever saved on this phone) keeps every registered one, in SortOrder.</summary>
    public static IReadOnlyList<IMobileModule> Modules(SessionService session, IEnumerable<IMobileModule> registered) => Modules(session.Menu, registered);

    public static IReadOnlyList<IMobileModule> Modules(IReadOnlyList<MenuModuleDto>? menu, IEnumerable<IMobileModule> registered)
    {
        var own = registered.ToList();
        if (menu is null)
            return own.OrderBy(m => m.SortOrder).ToList();
        // Modules are put in the server's order. A key this build does not know becomes a
        // WebModule, and registered modules the menu leaves out are dropped.
        return menu.Select(m => own.FirstOrDefault(o => string.Equals(o.Key, m.Key, StringComparison.OrdinalIgnoreCase)) ?? new WebModule(m)).ToList();
    }
}
