using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

using BestImages = Best.Mobile.Core.BestImages;


using Microsoft.Extensions.DependencyInjection;

namespace Best.Desktop.Pages;

/// <summary>
/// Centered sign-in for desktop — server, email, password, remember me — with each field → the next on Enter.
/// </summary>
public sealed class LoginPage : ContentPage
{
    readonly SessionService session;
    readonly IServiceProvider services;
    readonly Entry server, email, password;
    readonly Label capsWarning;
    readonly CheckBox remember;
    readonly Label error, domainSuffix;
    readonly Button signIn, workOffline;
    readonly ActivityIndicator busy;

    /// <summary>The account's email-part, shown dimmed at the end of the email box.</summary>
    string? accountDomain;

    const string DefaultCredit = "Developed by Jordan Vale\n(00) 5550 0100";
    readonly Label credit;                  // the server's developer-credits line
    readonly Label trialNote;               // the free-use window, or the 14-day trial, for the server above it

    const string EyeOpen = "\uE7B3";        // Segoe Fluent Icons / MDL2 Assets "RedEye"
    const string EyeCrossed = "\uED1A";     // "Hide"

    public LoginPage(SessionService session, IServiceProvider services)
    {
        credit = new Label { Text = DefaultCredit, FontSize = 11, TextColor = BestTheme.TextMuted };
        trialNote = new Label { IsVisible = false, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
        this.session = session;
        this.services = services;

        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = BestTheme.PageBackground;

        // The server supplies its own domain for the email, and a link to its forgot-password page.
        server = Field(new Entry { Text = session.ServerUrl, Placeholder = "http://localhost:5000", Keyboard = Keyboard.Url });
        email = Field(new Entry { Text = session.LastEmail, Placeholder = "name@example.com", Keyboard = Keyboard.Email });
        domainSuffix = new Label { FontSize = 14, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(0, 0, 8, 0), IsVisible = false };

        email.TextChanged += (_, _) => ShowDomain();
        server.Unfocused += async (_, _) => await LoadDomainAsync();     // leaving the server box re-reads its domain
        server.Completed += async (_, _) => await LoadDomainAsync();
        Appearing += async (_, _) => await LoadDomainAsync();            // re-read the domain and free-days note whenever the page shows
        email.Focused += (_, _) => Dispatcher.Dispatch(() =>
        {
            // The caret move runs in a later dispatcher tick so that it comes after the platform's
            // own select-all on focus. Run inline, the selection would be applied afterwards and
            // replace the caret placement.
            email.CursorPosition = email.Text?.Length ?? 0;              // Desktop can select all the default e-mail text; a full e-mail means new typing starts at the right place.
            email.SelectionLength = 0;
        });
        server.Focused += (_, _) => Dispatcher.Dispatch(() =>
        {
            server.CursorPosition = server.Text?.Length ?? 0;
            server.SelectionLength = 0;
        });
        // The delay gives the page time to get its platform handler, because a Focus call made
        // before that is not honoured.
        Loaded += (_, _) => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), () => server.Focus());   // focus moves reliably only after the page has a platform handler.

        password = Field(new Entry { IsPassword = true });
        capsWarning = new Label { Text = "⚠ Caps Lock is on", TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false, Margin = new Thickness(0, -6, 0, 0) };
        WatchCapsLock(password);

        remember = TabStops.NoTabStop(CheckBoxLook.WhiteTick(new CheckBox { IsChecked = true, Color = BestTheme.Primary, WidthRequest = 32, MinimumWidthRequest = 0 }));
        error = new Label { TextColor = BestTheme.Danger, FontSize = 13, IsVisible = false };
        busy = new ActivityIndicator { IsRunning = false, IsVisible = false, Color = BestTheme.Primary };
        signIn = new Button { Text = "Sign In", HeightRequest = 46, CornerRadius = 23, BackgroundColor = BestTheme.Primary, TextColor = Colors.White, FontAttributes = FontAttributes.Bold, Command = new Command(async () => await SignInAsync()) };

        // Enter in each field → the next, Enter on the password runs sign-in.
        server.Completed += (_, _) => email.Focus();
        email.Completed += (_, _) => password.Focus();
        // Enter on the password goes through EnterAsync, which focuses whichever of email or
        // password is still empty instead of signing in with a missing field.
        password.Completed += async (_, _) => await EnterAsync(signIn);

        // The initial visibility uses the stored last email as is, since the account domain has
        // not been loaded yet when the page is built.
        workOffline = new Button { Text = "Work offline", HeightRequest = 42, CornerRadius = 21, BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1, IsVisible = session.CanWorkOffline(session.LastEmail), Command = new Command(async () => await WorkOfflineAsync()) };
        // The offline button follows the full login name, domain included, because offline data is
        // matched against the address the server would see.
        email.TextChanged += (_, _) => workOffline.IsVisible = session.CanWorkOffline(FullEmail());

        var rememberLabel = new Label { Text = "Remember me", VerticalOptions = LayoutOptions.Center, TextColor = BestTheme.TextStrong };
        rememberLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => remember.IsChecked = !remember.IsChecked) });
        var rememberRow = new HorizontalStackLayout
        {
            Spacing = 6,
            Children =
            {
                remember,
                rememberLabel,
            },
        };

        // Tab order: server, email, password, sign in. Work offline is skipped.
        TabStops.Order(server, 1);
        TabStops.Order(email, 2);
        TabStops.Order(password, 3);
        TabStops.Order(signIn, 4);
        TabStops.NoTabStop(workOffline);

        var stack = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = new Thickness(28, 24),
            WidthRequest = 440,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Image { Source = BestImages.Source("logo_full.png"), HeightRequest = 150, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center },
                new Label { Text = "Welcome", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong },
                new Label { Text = "Sign in to continue to Best", FontSize = 14, TextColor = BestTheme.TextMuted, Margin = new Thickness(0, -8, 0, 6) },

                FieldEditors.FloatingBox("Server", server, null, false).Item1,
                EmailBox(),

                PasswordBox(password),
                ForgotLink(),
                capsWarning,

                rememberRow,
                error,
                signIn,
                workOffline,
                busy,
                trialNote,
                new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder, Margin = new Thickness(0, 8, 0, 0) },
                credit,
                new Label { Text = "© " + DateTime.Now.Year + " Best  ·  v" + AppInfo.Current.VersionString, FontSize = 11, TextColor = BestTheme.TextMuted },
            },
        };

        Content = new ScrollView { Content = new Grid { Children = { stack } } };
    }

    static Entry Field(Entry entry)
    {
        entry.TextColor = BestTheme.TextStrong;
        entry.PlaceholderColor = BestTheme.Hint;
        entry.BackgroundColor = Colors.Transparent;
        return Borderless.NoInnerBorder(entry);          // the outer Border draws the one box
    }

    static Border Boxed(Entry entry) => new()
    {
        Stroke = BestTheme.CardBorder,
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
        Padding = new Thickness(6, 0),
        Content = entry,
    };

    View EmailBox()
    {
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) } };
        row.Add(email, 0, 0);
        row.Add(domainSuffix, 1, 0);
        row.Add(ClearButton(email), 2, 0);
        return FieldEditors.FloatingBox("Email", row, null, false).Item1;
    }

    /// <summary>The account this server points at — its email-part logs in with just the local-part.</summary>
    async Task LoadDomainAsync()
    {
        var asked = server.Text;
        var found = string.IsNullOrWhiteSpace(asked) ? null : await session.AccountDomainAsync(asked);   // the account's email part
        var about = string.IsNullOrWhiteSpace(asked) ? null : await BestApi.GetAboutAsync(asked);        // developer credits on the sign-in card

        // Each await lets the user keep typing in the server box, so the results are applied only
        // if the server text still matches the address they were fetched for. Otherwise a slow
        // reply for an old address would overwrite the domain, credits and trial note of the
        // current one.
        if (asked != server.Text)
        {
            return;
        }
        credit.Text = about?.DeveloperCredit ?? DefaultCredit;
        // The trial note is fetched after the staleness check, so a server change during this
        // await is not caught and the note could belong to an earlier address.
        var trial = string.IsNullOrWhiteSpace(asked) ? null : await AppTrial.NoteAsync(asked);
        trialNote.Text = trial ?? string.Empty;
        trialNote.IsVisible = trial is not null;
        // The colour rests on the note's wording. Only a note that starts with "The 14-day" is
        // drawn in the danger colour; any other note is muted.
        trialNote.TextColor = trial?.StartsWith("The 14-day", StringComparison.Ordinal) == true ? BestTheme.Danger : BestTheme.TextMuted;
        accountDomain = found;
        email.Placeholder = accountDomain is null ? "name@example.com" : "superadmin";
        if (accountDomain is not null && email.Text is { } typed && typed.EndsWith("@" + accountDomain, StringComparison.OrdinalIgnoreCase))
        {
            email.Text = typed[..^(accountDomain.Length + 1)];        // full address typed before the domain was known — show the bare local part
        }
        ShowDomain();
    }

    void ShowDomain()
    {
        domainSuffix.Text = "@" + accountDomain;
        // The suffix text is set even when the domain is null, but the label is shown only when
        // there is a domain and the typed text has no "@". This keeps it consistent with what
        // FullEmail sends.
        domainSuffix.IsVisible = accountDomain is not null && !(email.Text ?? string.Empty).Contains('@');        // once a domain is typed out, the suffix is hidden
    }

    /// <summary>The typed text plus the account's domain — what's sent to the server as the login name.</summary>
    string FullEmail()
    {
        var typed = (email.Text ?? string.Empty).Trim();
        return typed.Length != 0 && !typed.Contains('@') && accountDomain is not null ? typed + "@" + accountDomain : typed;
    }

    /// <summary>A small × that empties an entry — Windows-style. Shown only while the entry has text.</summary>
    static Label ClearButton(Entry entry)
    {
        var clear = new Label { Text = "✕", FontSize = 12, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(6, 0), IsVisible = !string.IsNullOrEmpty(entry.Text) };
        ToolTipProperties.SetText(clear, "Clear");
        clear.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { entry.Text = string.Empty; entry.Focus(); }) });
        entry.TextChanged += (_, _) => clear.IsVisible = !string.IsNullOrEmpty(entry.Text);
        return clear;
    }

    /// <summary>Opens the server's own forgot-password page.</summary>
    View ForgotLink()
    {
        var link = new Label { Text = "Forgot password?", FontSize = 12, TextColor = BestTheme.Primary, HorizontalOptions = LayoutOptions.End, Margin = new Thickness(0, -6, 0, 0) };
        link.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenOnServerAsync("Account/ForgotPassword")) });
        return link;
    }

    async Task OpenOnServerAsync(string path)
    {
        var server = (this.server.Text ?? string.Empty).Trim();
        if (server.Length > 0 && !server.Contains("://", StringComparison.Ordinal))
        {
            server = "http://" + server;                                   // a bare host gets a scheme
        }
        // Forcing a single trailing slash makes the relative path resolve under the server's full
        // base path, rather than replacing its last segment.
        if (Uri.TryCreate(server.TrimEnd('/') + "/", UriKind.Absolute, out var uri))
        {
            await Launcher.Default.OpenAsync(new Uri(uri, path));
        }
        else
        {
            Show("Enter the server address first.");
        }
    }

    /// <summary>
    /// Windows builds from 22000 onward use Segoe Fluent Icons and earlier ones use MDL2 Assets.
    /// The two eye code points are shared by both fonts.
    /// </summary>
    static string IconFont => DeviceInfo.Version.Build >= 22000 ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";

    /// <summary>Password box with an eye icon at the end — tap to show the password. Desktop's <c>IsPassword="True"</c> has no reveal toggle of its own.</summary>
    static View PasswordBox(Entry entry)
    {
        var toggle = new Label { Text = EyeOpen, FontFamily = IconFont, FontSize = 16, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(8, 0) };
        ToolTipProperties.SetText(toggle, "Show password");
        toggle.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                entry.IsPassword = !entry.IsPassword;
                toggle.Text = entry.IsPassword ? EyeOpen : EyeCrossed;
                ToolTipProperties.SetText(toggle, entry.IsPassword ? "Show password" : "Hide password");
            }),
        });
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) } };
        row.Add(entry, 0, 0);
        row.Add(ClearButton(entry), 1, 0);
        row.Add(toggle, 2, 0);
        return FieldEditors.FloatingBox("Password", row, null, false).Item1;
    }

    /// <summary>Shows the Caps Lock warning while the field has focus and Caps Lock is on; checked on focus and on every key.</summary>
    void WatchCapsLock(Entry entry)
    {
        // The platform view exists only once a handler is attached, so the key and focus hooks are
        // wired here. A change to a handler whose view is not a WinUI element is ignored.
        entry.HandlerChanged += (_, _) =>
        {
            if (entry.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element)
            {
                return;
            }
            element.GotFocus += (_, _) => capsWarning.IsVisible = IsCapsLockOn();
            element.KeyDown += (_, _) => capsWarning.IsVisible = IsCapsLockOn();
            element.KeyUp += (_, _) => capsWarning.IsVisible = IsCapsLockOn();
            // Leaving the field always hides the warning, whatever the key state.
            element.LostFocus += (_, _) => capsWarning.IsVisible = false;
        };
    }

    internal static bool IsCapsLockOn() =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.CapitalLock)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Locked);

    static Label Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        TextColor = BestTheme.TextMuted,
        Margin = new Thickness(0, 4, 0, -8),
    };

    /// <summary>Enter on a field: if we can already sign in, do it; otherwise carry focus onward.</summary>
    async Task EnterAsync(View next)
    {
        // Email is checked with the whitespace rule and password only for emptiness. A
        // whitespace-only password therefore reaches SignInAsync, which rejects it with the prompt
        // message.
        if (!string.IsNullOrWhiteSpace(email.Text) && !string.IsNullOrEmpty(password.Text))
        {
            await SignInAsync();
        }
        else
        {
            (string.IsNullOrWhiteSpace(email.Text) ? email : string.IsNullOrEmpty(password.Text) ? password : next).Focus();
        }
    }

    async Task SignInAsync()
    {
        error.IsVisible = false;

        if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrWhiteSpace(password.Text))
        {
            Show("Enter your email and password.");
            return;
        }

        // Disabling the button while the request runs keeps a second click from starting a
        // parallel sign-in. The finally block restores it on both success and failure.
        busy.IsVisible = busy.IsRunning = true;
        signIn.IsEnabled = false;
        try
        {
            await session.SignInAsync(server.Text ?? string.Empty, FullEmail(), password.Text ?? string.Empty, remember.IsChecked);
            // The password is cleared before navigating, so it is no longer in the box if the user
            // comes back to this page.
            password.Text = string.Empty;                       // clear the password once signed in
            await this.Navigation.PushAsync(new DesktopShellPage(session, this.services.GetServices<IMobileModule>()));
        }
        catch (ApiException ex)
        {
            // The offline hint is added only when the failure is a connectivity error and local
            // records exist for this login name.
            Show(ex.IsOffline && session.CanWorkOffline(FullEmail()) ? ex.FullMessage + " You can still work offline with the records kept on this PC." : ex.FullMessage);
            Dispatcher.Dispatch(() =>
            {
                email.Focus();
                // The focus and caret change is posted to the dispatcher because it only lands
                // reliably inside a dispatcher tick.
                email.CursorPosition = email.Text?.Length ?? 0;      // focus only lands reliably inside a dispatcher tick, with the caret then honored.
                email.SelectionLength = 0;
            });
        }
        finally
        {
            busy.IsVisible = busy.IsRunning = false;
            signIn.IsEnabled = true;
        }
    }

    async Task WorkOfflineAsync()
    {
        session.WorkOffline(server.Text ?? string.Empty, FullEmail());
        await this.Navigation.PushAsync(new DesktopShellPage(session, this.services.GetServices<IMobileModule>()));
    }

    void Show(string message)
    {
        error.Text = message;
        error.IsVisible = true;
    }
}
