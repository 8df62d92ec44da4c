using Best.Api.Contracts;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// A module that lives on the server. Its pages come from the server's menu catalogue, not from anything
/// compiled in here, so a new screen appears here with no new app.
/// </summary>
public sealed class WebModule : IMobileModule
{
    private readonly MenuModuleDto _menu;
    public WebModule(MenuModuleDto menu) => _menu = menu;
    public string Key => _menu.Key;
    public string Title => _menu.Caption;
    /// <summary>
    /// Without a server description, lists the first four page captions: four pages end with ".",
    /// five or more end with " ...".
    /// </summary>
    public string Description => _menu.Description ?? string.Join(", ", _menu.Pages.Take(4).Select(p => p.Caption)) + (_menu.Pages.Count > 4 ? " ..." : ".");
    public string Icon => _menu.Icon;
    /// <summary>
    /// Every server module sorts at the same position, 100.
    /// </summary>
    public int SortOrder => 100;
    /// <summary>
    /// Declares no entities, so anything it shows comes from its server pages.
    /// </summary>
    public IReadOnlyList<EntityDef> Entities => Array.Empty<EntityDef>();
    public Task OpenAsync(INavigation navigation, SessionService session) => navigation.PushAsync(new ModuleLandingPage(session, this));
}

/// <summary>
/// A catalogue screen opened in the app's own WebView.
/// </summary>
public sealed class WebScreenPage : PageBase
{
    public WebScreenPage(SessionService session, string module, string caption, string route)
        : base(session, $"{module}  >  {caption}", showBack: true)
    {
        SetBody(new WebScreenView(session, route));
    }
}

/// <summary>
/// A server route shown in a WebView that carries the session's cookies, with a fallback that offers
/// the browser when the page fails to load.
/// </summary>
public sealed class WebScreenView : ContentView
{
    public WebScreenView(SessionService session, string route)
    {
        var address = new Uri(session.ServerUrl.TrimEnd('/') + "/" + route.TrimStart('/'));
        // Every navigation hides the spinner and swaps in the fallback when it did not succeed.
        var busy = new ActivityIndicator { IsRunning = true, Color = BestTheme.Primary, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 40, 0, 0) };
        var failed = new VerticalStackLayout
        {
            IsVisible = false, Spacing = 12, Padding = new Thickness(24),
            Children =
            {
                new Label { Text = "This page could not be opened just now. Check the connection, or open it in the browser.", FontSize = 14, TextColor = BestTheme.TextMuted },
                new Button { Text = "Open in the browser", HeightRequest = 40, CornerRadius = 6, BackgroundColor = BestTheme.Primary, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Start, Command = new Command(async () => await Launcher.Default.OpenAsync(address)) }
            }
        };
        // Shares the session's cookies so the page opens under the signed-in session.
        var web = new WebView
        {
            Cookies = session.Api.Cookies,
            Source = new UrlWebViewSource { Url = address.ToString() }
        };
        // Any result other than Success swaps the web view for the fallback, and the spinner is
        // hidden either way.
        web.Navigated += (_, e) => { busy.IsRunning = busy.IsVisible = false; failed.IsVisible = e.Result != WebNavigationResult.Success; web.IsVisible = !failed.IsVisible; };
        // Added last, the spinner draws over the others until the first navigation ends.
        Content = new Grid { Children = { web, failed, busy } };
    }
}
