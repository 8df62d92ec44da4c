using System.Linq;
using Microsoft.Maui.Controls;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;

namespace Best.Mobile.Core.Pages;

/// <summary>Card grid for a module's screens - native list screens where a definition
/// exists, the embedded web module screen elsewhere.</summary>
public sealed class ModuleLandingPage : PageBase
{
    public ModuleLandingPage(SessionService session, IMobileModule module)
        : base(session, module.Title, true, false)
    {
        Title = module.Title;
        VerticalStackLayout group (string? caption, IReadOnlyList<View> entries) =>
            new() { Spacing = 12, Children = { new Label { Text = caption, IsVisible = caption != null, FontSize = BestTheme.FontLabel, TextColor = BestTheme.TextMuted }, new CardGrid(entries) } };
        View Card(MenuScreen screen) => Cards.Card(
            screen.Icon, screen.Caption, screen.Description,
            () => screen.Native is { } entity
                ? Navigation.PushAsync(new EntityListPage(session, entity))
                : Navigation.PushAsync(new WebScreenPage(session, module.Title, screen.Caption, screen.Route)));

        // Screens with a null Group sit in their place under no heading when any group exists.
        IReadOnlyList<MenuScreen> screens = ModuleMenu.Screens(session, module.Key, module.Entities);
        if (screens.Any(s => s.Group != null))
        {
            // The desktop menu's groups verbatim, in the menu's order.
            VerticalStackLayout groups = new VerticalStackLayout();
            // Sections starts a new section at each change of group, so a group that comes back
            // later is headed again where it stands, as in the menu.
            foreach (View section in ModuleMenu.Sections(screens, s => s.Group)
                .Select(g => group(g.Key, g.Items.Select(Card).ToList())))
                groups.Add(section);
            SetBody(new ScrollView { Content = groups });
        }
        else
            SetBody(new ScrollView { Content = new CardGrid(screens.Select(Card).ToList()) });
    }
}
