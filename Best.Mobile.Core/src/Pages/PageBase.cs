using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// Common page chrome used across the app:
/// <para><b>Header:</b> the brand row - ☰, back, logo, Best, PMIS chip, the pinned-page tabs and the right-hand
/// help / bell / search / profile group, with the breadcrumb trail beneath it.</para>
/// <para><b>Sync bar:</b> a thin sync status strip under the header on non-WinUI platforms; on WinUI its notices go
/// to the notification panel instead.</para>
/// The header sits in row 0, the sync bar in row 1 and the page body in row 2, with the bell drop-down drawn over the body.
/// </summary>
public abstract class PageBase : ContentPage
{
    protected readonly SessionService Session;
    private readonly Grid frame;
    private readonly SyncBar? syncBar;
    /// <summary>Breadcrumb trail, shown beneath the header bar.</summary>
    private readonly HorizontalStackLayout pathRow = new() { Spacing = 6, VerticalOptions = LayoutOptions.Center };
    private readonly bool showMenu;

    /// <summary>Host for the pinned-page tabs (one per module while on its screens), placed between the brand and the command group.</summary>
    protected HorizontalStackLayout PinsBar { get; } = new() { Spacing = 6, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

    protected PageBase(SessionService session, string path, bool showBack = false, bool showMenu = false)
    {
        Session = session;
        this.showMenu = showMenu;
        NavigationPage.SetHasNavigationBar(this, false);
        Padding = new Thickness(0);
        BackgroundColor = BestTheme.PageBackground;

        // Header on row 0, a thin sync bar on row 1 (its own grid row = never overlaps the footer), body on row 2.
        frame = new Grid();
        frame.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        frame.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        frame.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // BuildHeader also assigns the bell field and fills the breadcrumb trail, so it has to run
        // before OnAppearing can refresh the badge.
        frame.Add(BuildHeader(path, showBack), 0, 0);
        // The sync bar is created on every platform, so syncBar is never null after construction;
        // only where it is placed differs. On WinUI it is never added to the frame, and row 1
        // collapses to zero height.
        syncBar = new SyncBar(session, Navigation);
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // WinUI: no permanent under-header strip; the sync bar's notices go into the notification queue
            // shown by the bell panel.
            syncBar.Notice += (text, color, open) => Session.Notices.Add(text, color, open);
        }
        else
        {
            frame.Add(syncBar, 0, 1);
        }
        Content = frame;
    }

    /// <summary>Put the page body under the chrome.</summary>
    protected void SetBody(View body)
    {
        // SetBody is expected to run once per page. Each call adds the body, the overlay and the
        // panel again, and because BellPanel is cached, a second call would add the same panel
        // view to the grid twice.
        frame.Add(body, 0, 2);
        // The bell outside-click overlay and the drop-down panel share the body's row and are drawn over it.
        frame.Add(bellOutside, 0, 2);
        frame.Add(BellPanel, 0, 2);
    }

    /// <summary>Menu (☰) tapped. Subclasses can override; the default does nothing.</summary>
    protected virtual void OnMenuRequested() { }

    /// <summary>
    /// Sets the current section/page trail. Pass one item for a top-level page: <c>Projects</c>. Pass more
    /// items for a child page: <c>Work › Milestone</c>, <c>Work › Plan › ACTIVITY SCHEDULE</c>.
    /// </summary>
    protected void SetPath(string path)
    {
        // The cast to string? makes the array element type match the (Label, Icon) tuple that
        // SetCrumbs expects.
        SetCrumbs(new[] { (path, (string?)null) });
    }

    /// <summary>Crumb trail with an optional SVG icon before each step.</summary>
    protected void SetCrumbs(IReadOnlyList<(string Label, string? Icon)> crumbs) =>
        SetPath(crumbs.Select(c => (c.Label, c.Icon, (Action?)null)).ToList());

    /// <summary>
    /// Crumb trail where an optional step (label + icon) is a button that runs its action when clicked.
    /// SettingsBase uses this so a nested settings page lists its section in the trail and clicking it returns to that list.
    /// </summary>
    protected void SetPath(IReadOnlyList<(string Label, string? Icon, Action? Open)> steps)
    {
        pathRow.Clear();
        // An empty trail hides the whole row, so no blank strip is left under the header bar.
        pathRow.IsVisible = steps.Count > 0;
        for (var i = 0; i < steps.Count; i++)
        {
            // A separator goes only between steps. For example, three steps give two chevrons and
            // none at the ends.
            if (i > 0)
            {
                // Separator is a chevron in the theme accent so the trail reads as a clear breadcrumb path, not
                // just plain text.
                pathRow.Add(new Label { Text = ">", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center });
            }
            var icon = steps[i].Icon;
            if (icon is not null)
            {
                var iconView = new Image { Source = BestImages.Source(icon + ".svg"), WidthRequest = 16, HeightRequest = 16, VerticalOptions = LayoutOptions.Center };
                // The icon gets its own tap recognizer, so clicking either the icon or the label
                // runs the step's action.
                if (steps[i].Open is { } openIcon)
                    iconView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(openIcon) });
                pathRow.Add(iconView);
            }
            var label = new Label { Text = steps[i].Label, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center };
            // Only steps that have an action get the underline and tooltip, so plain steps do not
            // look clickable.
            if (steps[i].Open is { } open)
            {
                label.TextDecorations = TextDecorations.Underline;
                ToolTipProperties.SetText(label, "Open " + steps[i].Label);
                label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(open) });
            }
            pathRow.Add(label);
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        syncBar?.Attach();
        // Subscribing in OnAppearing and unsubscribing in OnDisappearing keeps a hidden page from
        // refreshing its badge. It also stops session events from holding the page after it leaves
        // the screen.
        Session.Engine.Changed += RefreshBell;
        Session.Notices.Changed += RefreshBell;
        // This refreshes the badge right away, because notices or sync state may have changed
        // while the page was hidden.
        RefreshBell(null, EventArgs.Empty);
    }
    protected override void OnDisappearing()
    {
        syncBar?.Detach();
        Session.Engine.Changed -= RefreshBell;
        Session.Notices.Changed -= RefreshBell;
        base.OnDisappearing();
    }

    /// <summary>
    /// Bell shown on this page, in the right-hand command group. Its badge counts unread notices plus pending sync.
    /// Fixed to a consistent 36px so every command is the same size.
    /// </summary>
    private RoundButton? bell;
    /// <summary>Full-window, empty overlay under the notification panel - making it visible (and clickable) closes the panel
    /// when the user taps away. It never paints when closed.</summary>
    private readonly BoxView bellOutside = new() { Color = Colors.Transparent, IsVisible = false };
    private readonly VerticalStackLayout bellList = new() { Spacing = 0 };
    private readonly Label bellStatus = new() { FontSize = 12, TextColor = BestTheme.TextMuted, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center };
    private Border? bellPanel;

    /// <summary>
    /// The panel is built lazily on first use. Building it also wires the outside-tap close onto
    /// the overlay, so that wiring happens once.
    /// </summary>
    private Border BellPanel => bellPanel ??= BuildBellPanel();
    /// <summary>
    /// Notification panel: a clear "Notifications" title, a sync status line, the list of recent events (newest first,
    /// each carrying its own jump), and a Clear action - PageBase's own (notice queue) rather than SyncBar's.
    /// </summary>
    private Border BuildBellPanel()
    {
        bellOutside.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(CloseBellPanel) });

        var clear = new Label { Text = "Clear all", FontSize = 12, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, TextDecorations = TextDecorations.Underline };
        clear.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => { Session.Notices.Clear(); DrawBellList(); })
        });
        // Close the panel and run the same sync as tapping the sync bar.
        var sync = new Label { Text = "Sync now", FontSize = 12, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, TextDecorations = TextDecorations.Underline };
        sync.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => { CloseBellPanel(); if (syncBar is not null) await syncBar.TappedAsync(); })
        });

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(14, 12, 14, 4)
        };
        header.Add(new Label { Text = "Notifications", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center }, 0, 0);
        header.Add(clear, 1, 0);

        var statusRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = new Thickness(14, 0, 14, 10)
        };
        statusRow.Add(bellStatus, 0, 0);
        statusRow.Add(sync, 1, 0);

        return new Border
        {
            IsVisible = false,
            WidthRequest = DeviceInfo.Idiom == DeviceIdiom.Phone ? -1 : 380,
            HorizontalOptions = DeviceInfo.Idiom == DeviceIdiom.Phone ? LayoutOptions.Fill : LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(DeviceInfo.Idiom == DeviceIdiom.Phone ? 14 : 0, 4, 14, 0),
            Padding = 0,
            BackgroundColor = Colors.White,
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            // Drop shadow, like a WPF drop-down panel.
            Shadow = new Shadow { Brush = Colors.Black, Opacity = 0.16f, Radius = 14, Offset = new Point(0, 4) },
            Content = new VerticalStackLayout
            {
                Children =
                {
                    header,
                    statusRow,
                    new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder },
                    new ScrollView { MaximumHeightRequest = 380, Content = bellList }
                }
            }
        };
    }

    /// <summary>Hide the bell drop-down and its outside-click overlay together (single close path for the overlay,
    /// the bell toggle, Sync now and a notice's jump).</summary>
    private void CloseBellPanel()
    {
        BellPanel.IsVisible = false;
        // The panel and overlay are always hidden together. Leaving the overlay visible would
        // block every tap on the body.
        bellOutside.IsVisible = false;
    }
    private void DrawBellList()
    {
        // The panel's status line shows this page's current sync text.
        bellStatus.Text = syncBar?.CurrentText ?? string.Empty;
        bellList.Clear();
        // With an empty queue, a single placeholder row is shown and no divider rows are added.
        if (Session.Notices.Items.Count == 0)
        {
            bellList.Add(new Label { Text = "No notifications.", FontSize = 13, TextColor = BestTheme.TextMuted, Padding = new Thickness(14, 12) });
            return;
        }
        foreach (var n in Session.Notices.Items)
        {
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                Padding = new Thickness(14, 10)
            };
            // Round dot in the notice's color. Vertical center so it lines up with the text, not floating at the top
            // of a two-line grid item.
            row.Add(new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 4, Color = n.Color, VerticalOptions = LayoutOptions.Center }, 0, 0);
            row.Add(new Label { Text = n.Text, FontSize = 13, TextColor = BestTheme.TextStrong, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center }, 1, 0);
            // Only hours and minutes are shown, so notices from different days with the same time
            // look alike.
            row.Add(new Label { Text = n.At.ToString("HH:mm"), FontSize = 11, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center }, 2, 0);
            // The container is a tappable row (carries the notice's open handler), with a hover highlight
            // so the row reads as a button while the mouse is over it. Rows without an action keep the plain container.
            var box = new Border { StrokeThickness = 0, BackgroundColor = Colors.Transparent, Content = row };
            if (n.Open is { } open)
            {
                // The panel closes before the notice's open handler runs, so a handler that
                // navigates away does not leave the panel and overlay up.
                box.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => { CloseBellPanel(); await open(); }) });
                var hover = new PointerGestureRecognizer();
                hover.PointerEntered += (_, _) => box.BackgroundColor = BestTheme.PrimaryLight;
                hover.PointerExited += (_, _) => box.BackgroundColor = Colors.Transparent;
                box.GestureRecognizers.Add(hover);
            }
            bellList.Add(box);
            bellList.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#F0F1F3") });
        }
    }

    /// <summary>
    /// Both branches finish synchronously; the Task return only fits the RoundButton callback
    /// signature.
    /// </summary>
    private Task OnBellAsync()
    {
        // Close if open - otherwise reopen reads the current notice queue so a notification added since the last
        // open shows on the next click.
        if (BellPanel.IsVisible)
        {
            CloseBellPanel();
            return Task.CompletedTask;
        }
        // Pull pending server-cause notices into the panel so the drop-down catches missed toasts. Fire-and-forget.
        Session.PullServerNoticesAsync();
        // Notices are marked read before the list is drawn. On opening, the unread count drops to
        // zero, and the badge falls to the pending sync count once Notices.Changed fires.
        Session.Notices.MarkRead();
        DrawBellList();
        bellOutside.IsVisible = true;
        BellPanel.IsVisible = true;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Recompute and display the bell badge: unread in-app notices PLUS the pending sync-resource count. Safe
    /// to call any time (null before the bell is built during construction).
    /// </summary>
    private async void RefreshBell(object? sender, EventArgs e)
    {
        // The bell is null until BuildHeader has run, so an early event is ignored.
        if (bell is null) return;
        try
        {
            var notices = Session.Notices.Unread;
            // On WinUI the bell panel hosts the sync status instead of the plain indicator, so only notices count there.
            int pending;
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                pending = 0;
            }
            else
            {
                // Because of this await, the method can continue off the UI thread. The badge is
                // therefore set through the main thread, and notices and pending are captured
                // before the dispatch.
                pending = (await Session.Engine.StatusAsync()).NeedsAttention;
            }
            // For example, 2 unread notices plus 3 items needing attention show a badge of 5. On
            // WinUI the same 2 notices show 2.
            var count = notices + pending;
            MainThread.BeginInvokeOnMainThread(() => bell.SetBadge(count));
        }
        catch { /* badge refresh is best-effort; never disturb the page */ }
    }

    /// <summary>Brand (logo, wordmark or PMIS chip) tapped. Subclasses can override; the default does nothing.</summary>
    protected virtual void OnBrandRequested() { }

    /// <summary>The help button. The default opens the in-app user-guide hub. A page with real
    /// contextual help overrides this to jump straight to that page's own help.</summary>
    protected virtual Task OnHelpRequestedAsync() => Session.OpenHelpAsync();

    /// <summary>Ctrl+K page-switcher hook (WinUI). Default no-op; sections that bring the switcher in override this
    /// so the top-right search icon opens the same palette Ctrl+K does.</summary>
    protected virtual Task OnSearchRequestedAsync() => Task.CompletedTask;

    /// <summary>
    /// Profile quick menu (the avatar click): shows the account and role, and offers help and sign-out.
    /// </summary>
    protected virtual async Task ShowAccountAsync()
    {
        // Only the first role is shown. With no session or no roles, the role line is empty, and
        // the email line also renders empty when there is no session.
        var role = Session.Current?.Roles.FirstOrDefault() ?? string.Empty;
        var pick = await DisplayActionSheetAsync($"{Session.Current?.Email}\n{role}\nBest v{AppInfo.Current.VersionString}", "Close", null,
            "Help (user guide)", "Log out");
        // The picked value is compared with the exact button texts. Renaming a button without
        // changing the matching text here silently turns it into a no-op.
        if (pick == "Help (user guide)") await Session.OpenHelpAsync();
        else if (pick == "Log out") await Session.SignOutAsync();
    }

    protected Task ShowErrorAsync(string message) => DisplayAlertAsync("Best", message, "OK");

    /// <summary>Builds the single page header: hamburger, brand, PMIS subtitle, account.</summary>
    private View BuildHeader(string path, bool showBack)
    {
        // Identity group (menu / back / logo / brand / PMIS) - pinned left.
        var brand = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };

        if (showMenu)
        {
            var menu = new Label { Text = "☰", FontSize = 20, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(4, 0, 6, 0) };
            menu.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnMenuRequested) });
            var menuHover = new PointerGestureRecognizer();
            menuHover.PointerEntered += (_, _) => menu.TextColor = BestTheme.Accent;
            menuHover.PointerExited += (_, _) => menu.TextColor = BestTheme.Primary;
            menu.GestureRecognizers.Add(menuHover);
            brand.Add(menu);
        }
        if (showBack)
        {
            // Back chevron, shown only where the WPF screen had one.
            var back = new Label { Text = "‹", FontSize = 34, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(0, 0, 4, 4) };
            back.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await Navigation.PopAsync())
            });
            brand.Add(back);
        }
        var logo = new Image { Source = BestImages.Source("logo_mark.svg"), HeightRequest = 26, WidthRequest = 26, VerticalOptions = LayoutOptions.Center };
        var brandLabel = new Label { Text = "Best", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center };
        foreach (var v in new View[] { logo, brandLabel })
            v.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnBrandRequested) });
        brand.Add(logo);
        brand.Add(brandLabel);

        // Subtitle as a theme-colored chip; tapping it does the same as tapping the logo or wordmark.
        var chip = new Border
        {
            Stroke = BestTheme.Primary,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(6, 1),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = "Project Management Consultancy System", FontSize = 8, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.Primary }
        };
        chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnBrandRequested) });
        // The logo mark, "Best" wordmark and the PMIS chip all carry a "Home" tooltip.
        foreach (var homeView in new View[] { logo, brandLabel, chip })
            ToolTipProperties.SetText(homeView, "Home");
        brand.Add(chip);

        var email = Session.Current?.Email;
        // The first character of the trimmed email is upper-cased. A missing or blank email shows
        // "?", so the [..1] slice always has one character to take.
        var initial = (string.IsNullOrWhiteSpace(email) ? "?" : email.Trim())[..1].ToUpperInvariant();

        // Profile circle with the account's initial; tapping it opens the account menu.
        var profile = new Border
        {
            WidthRequest = 36,
            HeightRequest = 36,
            BackgroundColor = BestTheme.Primary,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = initial, TextColor = Colors.White, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
        };
        profile.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await ShowAccountAsync()) });

        // Right-hand command group: help, bell, search (WinUI with the menu), then the profile circle at the edge.
        var items = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
        items.Add(new RoundButton("ai-stars", "Help - how to do something", () => OnHelpRequestedAsync(), false, 36));
        bell = new RoundButton("\uEA8F", "Notifications", OnBellAsync, false, 36);
        items.Add(bell);
        // The search button appears only on WinUI pages that also show the menu.
        if (showMenu && DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // Per-page search: opens the page-switcher palette, same as Ctrl+K.
            items.Add(new RoundButton("\uE721", "Find a screen (Ctrl+K)", OnSearchRequestedAsync, false, 36));
        }

        items.Add(profile);

        // 3-pane strip: brand (left) | pins (middle) | group (right).
        // WinUI: the group column is star-sized as well, so the pins sit centered.
        Grid top;
        // Outside WinUI, the brand column takes the remaining width and the command group keeps
        // its natural width at the right edge. On WinUI, the brand and group columns share the
        // spare width equally, which centres the pins.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            top = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
        }
        else
        {
            top = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };
        }
        // Outside WinUI, clip the identity group to its own column.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            // The brand column is star-sized, so on narrow screens a long brand row is clipped
            // rather than drawn under the pins and buttons.
            brand.IsClippedToBounds = true;
        }
        top.Add(brand, 0, 0);
        top.Add(PinsBar, 1, 0);
        items.HorizontalOptions = LayoutOptions.End;
        top.Add(items, 2, 0);

        // Path row is always a SECOND ROW beneath the bar, so a long trail never overprints the brand and pins.
        var headerStack = new VerticalStackLayout { Padding = new Thickness(14, 10, 14, 8), Spacing = 4 };
        headerStack.Add(top);
        // The constructor's path seeds the trail here; subclasses replace it later through SetPath
        // or SetCrumbs.
        SetCrumbs(new[] { (path, (string?)null) });
        // When a back chevron is shown, the trail is indented 30 so it lines up past the chevron.
        pathRow.Margin = new Thickness(showBack ? 30 : 0, 0, 0, 0);
        headerStack.Add(pathRow);
        var bar = new VerticalStackLayout { Spacing = 0 };
        bar.Add(headerStack);
        bar.Add(new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder });
        return bar;
    }
}
