/*
 * Builds the signed-in user's account screen: their email and roles, app and server versions with
 * a help link, a change-password form, and log-out and close buttons. The constructor creates the
 * three password entries, gives them one shared Caps Lock warning, and wires each button to an
 * async handler. ChangeAsync checks the form locally, then calls the API and reports the outcome
 * through Say on the single message label. Server details are fetched after construction and fill
 * hidden labels only when the call succeeds. Close and log-out both pop this page off the modal
 * stack, so the page is expected to be shown modally.
 */
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Best.Desktop.Pages;

public sealed class AccountPage : ContentPage
{
    private readonly SessionService session;
    private readonly Entry current;
    private readonly Entry next;
    private readonly Entry confirm;
    private readonly Label message;
    private readonly Label capsWarning;

    public AccountPage(SessionService session)
    {
        this.session = session;
        BackgroundColor = BestTheme.PageBackground;

        // The entries get empty placeholders because FieldEditors.FloatingBox supplies their
        // visible captions further down.
        current = Field(string.Empty);
        next = Field(string.Empty);
        confirm = Field(string.Empty);
        message = new Label { IsVisible = false, FontSize = 13 };
        capsWarning = new Label { Text = "⚠ Caps Lock is on", TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false };
        // All three entries drive the same capsWarning label, so focus moving between fields
        // updates one shared warning.
        foreach (var field in new[] { current, next, confirm }) WatchCapsLock(field);

        // A null session user or null roles gives an empty string; roles ["Admin", "Viewer"]
        // become "Admin, Viewer".
        var roles = string.Join(", ", session.Current?.Roles ?? []);

        var change = new Button { Text = "Change password", HeightRequest = 42, CornerRadius = 6, BackgroundColor = BestTheme.Primary, TextColor = Colors.White };
        change.Command = new Command(async () => await ChangeAsync());

        var logout = new Button { Text = "Log out", HeightRequest = 42, CornerRadius = 6, BackgroundColor = Colors.Transparent, TextColor = BestTheme.Danger, BorderColor = BestTheme.Danger, BorderWidth = 1 };
        logout.Command = new Command(async () => await LogOutAsync());

        var close = new Button { Text = "Close", HeightRequest = 42, CornerRadius = 6, BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1 };
        close.Command = new Command(async () => await Navigation.PopModalAsync());

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = new Thickness(28, 24),
                WidthRequest = 440,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = session.Current?.Email ?? string.Empty, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong },
                    new Label { Text = roles, FontSize = 13, TextColor = BestTheme.TextMuted },
                    VersionAndHelp(),
                    new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder, Margin = new Thickness(0, 8) },
                    new Label { Text = "Change password", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.Primary },
                    FieldEditors.FloatingBox("Current password", current).box,
                    FieldEditors.FloatingBox("New password", next).box,
                    FieldEditors.FloatingBox("Confirm new password", confirm).box,
                    capsWarning,
                    message,
                    change,
                    new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder, Margin = new Thickness(0, 8) },
                    logout,
                    close,
                },
            },
        };
        // This runs after Content is assigned, so Attach receives the finished layout rather than
        // a null Content.
        EnterKeyNavigation.Attach(Content, change);
    }

    // The app version with the help link beside it, and under that the
    // server version and the credit, filled in once the server answers;
    // with the backend out of reach only the version and help link show.
    private View VersionAndHelp()
    {
        var help = new Label
        {
            Text = "Help",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = BestTheme.Primary,
            TextDecorations = TextDecorations.Underline,
        };
        help.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await session.OpenHelpAsync()),
        });

        var credit = new Label { FontSize = 12, TextColor = BestTheme.TextMuted, IsVisible = false };
        var server = new Label { FontSize = 12, TextColor = BestTheme.TextMuted, IsVisible = false };
        // Queued through the dispatcher, so the constructor returns without waiting for the
        // server, and the labels change on the UI thread once the answer arrives.
        Dispatcher.Dispatch(async () =>
        {
            try
            {
                var about = await session.Api.GetAboutAsync();
                credit.Text = about.DeveloperCredit;
                // The credit stays hidden when it is null, empty or only whitespace.
                credit.IsVisible = !string.IsNullOrWhiteSpace(about.DeveloperCredit);
                server.Text = "Server " + about.ProductName + " v" + about.ServerVersion;
                // Visibility depends only on ServerVersion; for example "Api" and "2.1" show
                // "Server Api v2.1", while an empty version keeps the line hidden.
                server.IsVisible = about.ServerVersion.Length > 0;
            }
            catch (ApiException)
            {
                // The help link stays usable with the backend down.
            }
        });

        return new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 14,
                    Children =
                    {
                        new Label
                        {
                            Text = "Best v" + AppInfo.Current.VersionString,
                            FontSize = 12,
                            TextColor = BestTheme.TextMuted,
                        },
                        help,
                    },
                },
                server,
                credit,
            },
        };
    }

    /// <summary>
    /// Every entry masks its input, since all three fields hold passwords.
    /// </summary>
    private static Entry Field(string placeholder) => new()
    {
        IsPassword = true,
        Placeholder = placeholder,
        TextColor = BestTheme.TextStrong,
        PlaceholderColor = BestTheme.Hint,
        BackgroundColor = Colors.Transparent,
    };

    private static Border Boxed(Entry entry) => new()
    {
        Stroke = BestTheme.CardBorder,
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = 4 },
        Padding = new Thickness(6, 0),
        Content = entry,
    };

    // Whether Caps Lock is locked, read from WinUI's keyboard state.
    internal static bool CapsLockOn() => InputKeyboardSource
        .GetKeyStateForCurrentThread(VirtualKey.CapitalLock)
        .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Locked);

    private void WatchCapsLock(Entry entry)
    {
        // The native control exists only once a handler is attached, so the WinUI events are
        // hooked from HandlerChanged rather than directly.
        entry.HandlerChanged += (_, _) =>
        {
            // Without a handler, or with a native view that is not a WinUI UIElement, nothing is
            // hooked and the warning never shows for this entry.
            if (entry.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement input) return;
            // The key state is read again on focus and on every key press and release, so toggling
            // Caps Lock while typing updates the warning at once.
            input.GotFocus += (_, _) => capsWarning.IsVisible = CapsLockOn();
            input.KeyDown += (_, _) => capsWarning.IsVisible = CapsLockOn();
            input.KeyUp += (_, _) => capsWarning.IsVisible = CapsLockOn();
            input.LostFocus += (_, _) => capsWarning.IsVisible = false;
        };
    }

    private async Task ChangeAsync()
    {
        // The confirmation is not checked here: with current "a" and new "b" but an empty confirm,
        // the next check reports a mismatch instead.
        if (string.IsNullOrEmpty(current.Text) || string.IsNullOrEmpty(next.Text))
        {
            Say("Enter your current and new password.", true);
            return;
        }

        if (next.Text != confirm.Text)
        {
            Say("New password and confirmation don't match.", true);
            return;
        }

        try
        {
            await session.Api.ChangePasswordAsync(current.Text, next.Text);
            // The fields are cleared only after the API call returns, so on failure the user's
            // input stays for correction.
            current.Text = next.Text = confirm.Text = string.Empty;
            Say("Password changed.", false);
        }
        catch (ApiException ex)
        {
            // The server's message is shown in the danger color, and the form remains filled.
            Say(ex.FullMessage, true);
        }
    }

    private async Task LogOutAsync()
    {
        // The modal is dismissed before SignOutAsync runs, so signing out happens with this page
        // already off the modal stack.
        await Navigation.PopModalAsync();
        await session.SignOutAsync();
    }

    /// <summary>
    /// One label serves every outcome; each call overwrites the previous text and colour and leaves
    /// the label visible.
    /// </summary>
    private void Say(string text, bool error)
    {
        message.Text = text;
        message.TextColor = error ? BestTheme.Danger : BestTheme.Success;
        message.IsVisible = true;
    }
}
