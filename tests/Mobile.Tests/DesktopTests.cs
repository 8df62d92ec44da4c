/*
 * Starts the desktop program through MauiProgram.CreateMauiApp against a test Office, then signs
 * in using the login page's own fields and button. It checks that the shell replaces the login
 * page and that the four modules are registered. A fresh Office is started before each test and
 * disposed after it.
 */
using Best.Desktop;
using Best.Desktop.Pages;
using Best.Mobile.Core;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Handlers;
using Xunit;

namespace Mobile.Tests;

/// <summary>The desktop program (008) as it starts: MauiProgram.CreateMauiApp(), the App's window, sign-in.</summary>
public sealed class DesktopTests : IAsyncLifetime
{
    private readonly Device device = new();
    private Office office = null!;

    public async Task InitializeAsync() => office = await Office.StartAsync();

    public async Task DisposeAsync() => await office.DisposeAsync();

    /// <summary>The application's handler on a platform, for what the pages ask of it here: the animation clock.</summary>
    private sealed class AppHandler : ElementHandler<IApplication, object>
    {
        /// <summary>
        /// Gives the application a MAUI context holding an animation manager on its own ticker,
        /// which the pages ask for when the window is built.
        /// </summary>
        public AppHandler() : base(new PropertyMapper<IApplication, AppHandler>()) =>
            SetMauiContext(new MauiContext(new ServiceCollection().AddSingleton<IAnimationManager>(new AnimationManager(new Ticker())).BuildServiceProvider()));

        protected override object CreatePlatformElement() => new();
    }

    [Fact]
    public async Task ComposesTheModulesAndOpensTheShellAfterSignIn()
    {
        var app = MauiProgram.CreateMauiApp();
        var session = app.Services.GetRequiredService<SessionService>();
        var desktop = (Application)app.Services.GetRequiredService<IApplication>();
        desktop.Handler = new AppHandler();
        var window = (Window)((IApplication)desktop).CreateWindow(null);
        var pages = Assert.IsType<NavigationPage>(window.Page);
        var login = Assert.IsType<LoginPage>(pages.CurrentPage);
        // The test relies on the order of the login fields: server address, then email, then
        // password.
        var fields = login.GetVisualTreeDescendants().OfType<Entry>().ToList();

        fields[0].Text = office.Url;
        fields[1].Text = "admin@example.com";
        fields[2].Text = "secret";
        login.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "Sign In").Command.Execute(null);
        // Sign-in finishes asynchronously, so the page is polled every 20 ms for up to 6 s until
        // it is no longer the login page.
        for (var i = 0; pages.CurrentPage is LoginPage && i < 300; i++) await Task.Delay(20);

        Assert.Equal(["Accounting", "Collaboration", "Contracting", "HumanResource"], app.Services.GetServices<IMobileModule>().Select(m => m.Key).Order());
        Assert.IsType<DesktopShellPage>(pages.CurrentPage);
        Assert.Equal("admin@example.com", session.Current?.Email);
        // Waits up to 5 s for the sign-in's sync to end, so the Office is not disposed while the
        // sync is still using it.
        for (var i = 0; session.Engine.IsRunning && i < 500; i++) await Task.Delay(10);
    }
}
