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
        VerticalStackLayout group (string caption, IReadOnlyList<View> entries) =>
            new() { Spacing = 12, Children = { new Label { Text = caption, FontSize = BestTheme.FontLabel, TextColor = BestTheme.TextMuted }, new CardGrid(entries) } };
        View Card(MenuScreen screen) => Cards.Card(
            screen.Icon, screen.Caption, screen.Description,
            () => screen.Native is { } entity
                ? Navigation.PushAsync(new EntityListPage(session, entity))
                : Navigation.PushAsync(new WebScreenPage(session, module.Title, screen.Caption, screen.Route)));

        // Screens with a null Group are left out when any group exists.
        IReadOnlyList<MenuScreen> screens = ModuleMenu.Screens(session, module.Key, module.Entities);
        if (screens.Any(s => s.Group != null))
        {
            // The desktop menu's groups verbatim, in first-seen order.
            VerticalStackLayout groups = new VerticalStackLayout();
            // GroupBy keeps the order in which each group key first appears, which gives the
            // menu's order.
            foreach (View section in screens
                .Where(s => s.Group != null).GroupBy(s => s.Group)
                .Select(g => group(g.Key!, g.Select(Card).ToList())))
                groups.Add(section);
            SetBody(new ScrollView { Content = groups });
        }
        else
            SetBody(new ScrollView { Content = new CardGrid(screens.Select(Card).ToList()) });
    }
}
