using System.Runtime.InteropServices;
using Microsoft.Maui.Platform;
using Best.Desktop.Collaboration;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Desktop.Pages;

/// <summary>
/// The desktop account on the new shell: a grouped menu down the left that collapses to
/// a rail, clicking a card opens that screen in the work area, and each module's screens
/// follow the web's menu when it is loaded.
/// </summary>
public sealed class DesktopShellPage : PageBase
{
    // Contracting's screens in order, for when no web menu is loaded.
    static readonly (string Key, string Route)[] ContractingOrder =
    [
        ("customers", "/contracting/customers"),
        ("projects", "/contracting/projects"),
        ("proposals", "/contracting/proposals"),
        ("invoices", "/contracting/invoices"),
        ("receipts", "/contracting/receipts"),
        ("expenses", "/contracting/expenses"),
        ("suppliers", "/contracting/suppliers"),
        ("purchase-bills", "/contracting/purchase-bills"),
    ];

    // The web menu routes the desktop draws with its own screens.
    static readonly Dictionary<string, Func<SessionService, View>> WindowsScreens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/contracting/auditor-extract"] = s => new ReportView(s, "auditor-extract", optionalPeriod: false),
        ["/reports/day-book"] = s => new ReportView(s, "day-book", optionalPeriod: false),
        ["/reports/project-profit"] = s => new ReportView(s, "project-profit", optionalPeriod: true),
        ["/contracting/company-setup"] = s => new CompanySetupView(s),
    };

    sealed record SearchHit(IMobileModule Module, Screen Screen, string Text);

    sealed record Screen(string Key, string Title, string Icon, string Description, Func<View> Build,
        bool DividerBefore = false, string? Route = null, string? Group = null);

    const double RailWidth = 64, OpenWidth = 280;
    readonly SessionService session;
    readonly IReadOnlyList<IMobileModule> modules;
    readonly Grid body;
    readonly ContentView content;
    readonly VerticalStackLayout menu;
    readonly List<View> menuWords = [], menuIndents = [];
    ScrollView menuScroll = null!;
    bool menuOpen, menuPinned, railPage;
    int foldTicket;
    BoxView outside;
    readonly Label toast;
    readonly Border menuPane;
    readonly HashSet<string> expanded = [];
    readonly Grid searchOverlay;
    readonly TypeaheadComboBox searchBox;
    readonly Label searchHint;
    readonly PinnedScreens pins;
    readonly HelpPanel help;
    readonly BoxView helpOutside = new() { Color = Colors.Transparent, IsVisible = false };
    string current = "home";
    readonly Dictionary<string, bool> menuGroups = new(StringComparer.OrdinalIgnoreCase);
    Microsoft.UI.Xaml.UIElement? keyRoot;

    public DesktopShellPage(SessionService session, IEnumerable<IMobileModule> modules) : base(session, "Home", false, true)
    {
        this.session = session;
        this.modules = ModuleMenu.Modules(session, modules);
        menu = new() { Spacing = 2, Padding = new(8, 2, 8, 12) };
        toast = new()
        {
            IsVisible = false, TextColor = Colors.White, FontSize = 13, Padding = new(16, 10),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End,
            Margin = new(0, 0, 0, 24),
        };
        outside = new() { Color = Colors.Transparent, IsVisible = false };
        content = new();
        menuPane = new()
        {
            WidthRequest = 0, IsVisible = false, HorizontalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.White, Stroke = (Brush)BestTheme.CardBorder, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 0 },
            // A soft shadow, so the menu lifts off the page.
            Shadow = new Microsoft.Maui.Controls.Shadow { Brush = Colors.Black, Opacity = 0.12f, Radius = 10, Offset = new(2, 0) },
        };
        menuScroll = new() { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Never };
        menuPane.Content = menuScroll;
        // Entering the collapsed menu opens it; leaving a menu that is not pinned folds it.
        var hover = new PointerGestureRecognizer();
        // Hover opens the menu only on a screen page, where the rail is on show. On card pages the
        // pane is width 0 and opening is left to the menu button.
        hover.PointerEntered += (_, _) => { if (railPage) OpenMenu(); };
        hover.PointerExited += (_, _) => { if (!menuPinned) FoldMenuSoon(); };
        menuPane.GestureRecognizers.Add(hover);

        body = new();
        body.Add(content);
        outside.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(FoldMenu) });
        body.Add(outside);
        body.Add(menuPane);

        // The pinned-screens strip on the top bar.
        pins = new(session);
        pins.Changed += (_, _) => DrawPins();

        // Narrow the field as the text is typed and open what the arrow keys land on.
        searchBox = new()
        {
            Placeholder = "Find a screen - type part of its name",
            DisplayText = item => ((SearchHit)item).Text,
            // Each row's pin: filled when pinned, an outline when not, and dim when the
            // pinned set is already full.
            RowAccessory = item => PinToggle((SearchHit)item),
            // A digit that is not narrowing the field opens the pinned screen with that number.
            DigitWhileEmpty = OpenPin,
        };
        searchHint = new() { FontSize = 12, TextColor = BestTheme.TextMuted };
        // Choosing a row opens its screen.
        searchBox.SelectionChanged += (_, _) =>
        {
            if (searchBox.SelectedItem is SearchHit hit) { CloseSearch(); ShowScreen(hit.Module, hit.Screen); }
        };
        // A dim veil behind it; a tap anywhere on it closes the search.
        var veil = new BoxView { Color = Colors.Black, Opacity = 0.15 };
        veil.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(CloseSearch) });
        searchOverlay = new()
        {
            IsVisible = false, Children =
            {
                veil,
                new Border
                {
                    Style = BestTheme.CardStyle, WidthRequest = 520, HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start, Margin = new(0, 24, 0, 0),
                    Shadow = new Microsoft.Maui.Controls.Shadow { Brush = Colors.Black, Opacity = 0.2f, Radius = 16, Offset = new(0, 4) },
                    Content = new VerticalStackLayout { Spacing = 6, Children =
                    {
                        new Label { Text = "Find a screen", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextMuted },
                        searchBox, searchHint } },
                },
            },
        };

        // The help side panel and a tap-out that closes it.
        help = new HelpPanel(session) { IsVisible = false };
        help.CloseRequested += CloseHelp;
        help.OpenRoute += OpenRoute;
        helpOutside.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(CloseHelp) });

        SetBody(new Grid { Children = { body, helpOutside, help, searchOverlay, toast } });
        ShowHome();
        DrawPins();

        // The keys are read on the platform view once the page is loaded.
        Loaded += (_, _) =>
        {
            if (Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement root || root == keyRoot) return;
            keyRoot = root;
            // Ctrl+Alt+Up goes up one level, even from inside a text field, so it is read
            // before the guard below; the other keys move around the cards on show.
            root.PreviewKeyDown += async (_, e) =>
            {
                // Ctrl+Alt+Up is read on PreviewKeyDown, ahead of the text-field check, so it
                // still works while the caret is in a box.
                if (e.Key == Windows.System.VirtualKey.Up && Down(Windows.System.VirtualKey.Control) && Down(Windows.System.VirtualKey.Menu))
                { e.Handled = true; UpOneLevel(); return; }
                // Any other Ctrl or Alt chord is left to KeyDown below. Arrows do nothing while
                // the search, help or open menu sits over the cards, or while a text field holds
                // the caret.
                if (CardsOnShow is not CardGrid shown || Down(Windows.System.VirtualKey.Control) || Down(Windows.System.VirtualKey.Menu)
                    || searchOverlay.IsVisible || help.IsVisible || menuOpen || TypingInABox(root)) return;
                bool shift = Down(Windows.System.VirtualKey.Shift);
                switch (e.Key)
                {
                    case Windows.System.VirtualKey.Right: shown.Step(1); break;
                    case Windows.System.VirtualKey.Left: shown.Step(-1); break;
                    case Windows.System.VirtualKey.Down: shown.StepRow(1); break;
                    case Windows.System.VirtualKey.Up: shown.StepRow(-1); break;
                    case Windows.System.VirtualKey.Tab: shown.Step(shift ? -1 : 1, wrap: true); break;
                    case Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space:
                        // Enter and Space set Handled before the await. The event args are only
                        // honoured synchronously, so after the await it would be too late.
                        e.Handled = true; await shown.OpenSelectedAsync(); return;   // Space opens it as well
                    default: return;
                }
                e.Handled = true;
            };
            root.KeyDown += async (_, e) =>
            {
                bool ctrl = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
                // Escape closes one layer at a time, topmost first: search, then help, then the
                // menu.
                if (e.Key == Windows.System.VirtualKey.Escape && searchOverlay.IsVisible) { CloseSearch(); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.Escape && help.IsVisible) { CloseHelp(); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.Escape && menuOpen) { FoldMenu(); e.Handled = true; return; }
                // Ctrl+F finds inside a screen with a grid - its own search box, not the
                // screen picker.
                if (ctrl && e.Key == Windows.System.VirtualKey.F && content.Content is EntityWorkspaceView gridFind)
                { e.Handled = true; gridFind.FocusSearch(); return; }
                // Ctrl+K and F2 both open the search.
                if ((ctrl && e.Key == Windows.System.VirtualKey.K) || (!ctrl && e.Key == Windows.System.VirtualKey.F2))
                { e.Handled = true; await OnSearchRequestedAsync(); return; }
                // Ctrl+S saves what is open, Ctrl+R resets it - the card's own two buttons.
                if (!ctrl || e.Key is not (Windows.System.VirtualKey.S or Windows.System.VirtualKey.R)) return;
                bool save = e.Key == Windows.System.VirtualKey.S;
                e.Handled = true;
                switch (content.Content)
                {
                    case EntityWorkspaceView entity:
                        await (save ? entity.SaveAsync() : entity.ResetAsync());
                        break;
                    // Company setup has no reset, so Ctrl+R there is swallowed and does nothing.
                    case CompanySetupView setup when save:
                        await setup.SaveNowAsync();
                        break;
                }
            };
        };
    }

    // The search offers the menu's own screens.
    protected override Task OnSearchRequestedAsync()
    {
        // The hit list is rebuilt on every open, so it follows the current access and web menu.
        // Modules with no reachable screens are left out.
        searchBox.Items = modules.Where(HasAccess)
            .SelectMany(m => ScreensOf(m).Select(s => new SearchHit(m, s, m.Title + "  >  " + s.Title))).ToList();
        searchBox.SelectedItem = null;
        ShowSearchHint();
        searchOverlay.IsVisible = true;
        // Focus is dispatched so it lands after the overlay has become visible and laid out.
        Dispatcher.Dispatch(() => searchBox.TextBox.Focus());
        return Task.CompletedTask;
    }

    void CloseSearch() => searchOverlay.IsVisible = false;

    // A screen's stable id for the pinned set: "module/key".
    static string PinId(IMobileModule module, Screen screen) => module.Key + "/" + screen.Key;

    // The pinned screens, resolved from the ids in pin order - the ids whose screen no
    // longer exists are dropped from the display, though they stay in the saved set until
    // unpinned.
    List<SearchHit> PinnedHits()
    {
        var all = modules.Where(HasAccess)
            .SelectMany(m => ScreensOf(m).Select(s => new SearchHit(m, s, m.Title + "  >  " + s.Title))).ToList();
        // Ids match case-insensitively, in pin order. Any id that matches no reachable screen
        // drops out through OfType, so the numbers shown are dense: with saved pins a, gone, b,
        // the top bar shows b as number 2.
        return pins.All.Select(id => all.FirstOrDefault(h => string.Equals(PinId(h.Module, h.Screen), id, StringComparison.OrdinalIgnoreCase)))
            .OfType<SearchHit>().ToList();
    }

    // F2 + 1-9: open the numbered pinned screen.
    bool OpenPin(int number)
    {
        var pinned = PinnedHits();
        // The number is 1-based, over the resolved pins only. Returning false leaves the digit to
        // narrow the field as ordinary text.
        if (number < 1 || number > pinned.Count) return false;
        CloseSearch();
        ShowScreen(pinned[number - 1].Module, pinned[number - 1].Screen);
        return true;
    }

    // The row's pin control: filled when pinned, an outline when not, dim with the reason
    // on hover when nine are already pinned.
    View PinToggle(SearchHit hit)
    {
        var id = PinId(hit.Module, hit.Screen);
        bool pinned = pins.IsPinned(id);
        // Nine is the cap, matching the single digits 1-9. A pin that is already set still counts
        // as not full, so it can always be removed.
        bool full = !pinned && pins.All.Count >= PinnedScreens.Most;
        var pin = new Label
        {
            Text = pinned ? "\uE841" : "\uE718",
            FontFamily = RoundButton.IconFont, FontSize = 14, Padding = new(10, 0),
            TextColor = pinned ? BestTheme.Primary : full ? BestTheme.CardBorder : BestTheme.TextMuted,
        };
        ToolTipProperties.SetText(pin, pinned ? "Unpin" : full ? "9 pins already - unpin one first" : "Pin to the top bar");
        pin.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
        {
            // The rows and the hint are redrawn only when Toggle reports a change, so a tap
            // refused at the cap leaves them alone.
            if (pins.Toggle(id))
            {
                searchBox.RefreshRows();
                ShowSearchHint();
            }
        }) });
        return pin;
    }

    void ShowSearchHint()
    {
        int count = PinnedHits().Count;
        searchHint.Text = count > 0 ? $"Press 1-{count} to open a pinned screen; the pin on a row adds or removes it."
            : "The pin on a row puts the screen on the top bar (F2 then its number).";
    }

    // The pinned screens on the top bar: a small clickable Border per screen with its icon
    // and number.
    void DrawPins()
    {
        // The strip is rebuilt from scratch each time. Numbers come from the position among the
        // resolved pins, so they match what OpenPin uses.
        PinsBar.Clear();
        var pinned = PinnedHits();
        for (int i = 0; i < pinned.Count; i++)
        {
            var hit = pinned[i];
            // The loop variables are copied so each tap closure opens its own screen.
            int number = i + 1;
            var icon = new Microsoft.Maui.Controls.Image
            {
                Source = BestImages.Source(hit.Screen.Icon + ".svg"),
                WidthRequest = 20, HeightRequest = 20,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            };
            var num = new Label
            {
                Text = number.ToString(), FontSize = 9, FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White, BackgroundColor = BestTheme.Primary, Padding = new(3, 0),
                HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End,
                Margin = new(0, 0, -2, -2),
            };
            var cell = new Grid { Children = { icon, num } };
            var card = new Border
            {
                WidthRequest = 34, HeightRequest = 34,
                Stroke = (Brush)BestTheme.CardBorder, StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                BackgroundColor = Colors.White,
                Content = cell,
            };
            ToolTipProperties.SetText(card, $"{hit.Screen.Title} (F2 then {number})");
            card.GestureRecognizers.Add(new TapGestureRecognizer
                { Command = new Command(() => ShowScreen(hit.Module, hit.Screen)) });
            PinsBar.Add(card);
        }
    }

    protected override void OnBrandRequested() => ShowHome();

    protected override void OnMenuRequested()
    {
        // A second press on the menu button closes a pinned menu. Any other state, including a
        // menu that only opened on hover, becomes pinned open.
        if (menuOpen && menuPinned) { menuPinned = false; FoldMenu(); return; }
        menuPinned = true;
        OpenMenu();
    }

    void OpenMenu()
    {
        // Bumping the ticket first cancels any fold that FoldMenuSoon has queued, even when the
        // menu is already open. Without it, the pointer leaving the pane and coming back within
        // 100 ms would still fold the menu.
        foldTicket++;
        if (menuOpen) return;
        menuOpen = true;
        menuPane.IsVisible = outside.IsVisible = true;
        ShowWide(true);
        Resize(OpenWidth, 150);
    }

    // Folding a pointer-opened menu waits a beat so sliding across the boundary does not
    // shudder; a ticket lets the delayed fold see what happened meanwhile.
    void FoldMenuSoon()
    {
        // Every open and every later fold request moves the ticket on. The delayed fold runs only
        // if nothing has happened since: with a ticket of 5, an OpenMenu raises it to 6, and the
        // queued check 5 == 6 fails.
        int ticket = ++foldTicket;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () => { if (ticket == foldTicket) FoldMenu(); });
    }

    void FoldMenu()
    {
        menuOpen = false;
        menuPinned = false;
        outside.IsVisible = false;
        ShowWide(false);
        // The pane stays visible on a screen page, so it rests at the 64-wide rail. On a card page
        // it shrinks to 0 and is hidden only when the animation ends, so the fold still shows.
        Resize(railPage ? RailWidth : 0, 400, () => menuPane.IsVisible = railPage);
    }

    // Words wide, or only the icons - the menu's two states.
    void ShowWide(bool wide)
    {
        foreach (var word in menuWords) word.IsVisible = wide;
        // Item rows lose their own indent too once their labels go.
        foreach (var icon in menuIndents) icon.Margin = new(wide ? 14 : 0, 0, 0, 0);
        menuScroll.VerticalScrollBarVisibility = wide ? ScrollBarVisibility.Default : ScrollBarVisibility.Never;
    }

    void Resize(double width, uint milliseconds, Action? done = null)
    {
        // Stops a running open or fold first, so two animations never write WidthRequest against
        // each other.
        this.AbortAnimation("menu");
        // A width that was never set reads as negative (-1 in MAUI), so the animation starts from
        // 0 instead of sweeping up from below zero.
        double from = menuPane.WidthRequest < 0 ? 0 : menuPane.WidthRequest;
        new Animation(v => menuPane.WidthRequest = v, from, width, Easing.CubicOut)
            .Commit(this, "menu", 16, milliseconds, finished: (_, _) => done?.Invoke());
    }

    void SetRailPage(bool rail)
    {
        railPage = rail;
        content.Margin = new(rail ? RailWidth : 0, 0, 0, 0);
        menuPinned = false;
        FoldMenu();
        // FoldMenu hides the pane only once its animation ends, so it is shown again here. A
        // hidden rail would never raise PointerEntered, and hovering could not open it.
        if (rail) menuPane.IsVisible = true;     // stays visible so its pointer events arrive
    }

    // Account opens the account page as a modal.
    protected override Task ShowAccountAsync() => Navigation.PushModalAsync(new AccountPage(session));

    // A module's screens: Collaboration's own, the web menu's when it is loaded, or else the
    // module's entity screens. A web menu item carrying a Native map opens the entity screen,
    // a route the desktop draws itself opens that, and the rest open the web screen.
    IReadOnlyList<Screen> ScreensOf(IMobileModule module)
    {
        var screens = new List<Screen>();
        // Collaboration's screens come from the account's allow list only, even when a web menu is
        // loaded. A null list leaves the module empty, which hides it everywhere.
        if (module.Key == "Collaboration")
        {
            void Add(string route, Screen screen, bool divider = false)
            {
                // Only the routes on the account's allow list are added.
                var allowed = session.AllowedRoutes;
                if (allowed is not null && allowed.Contains(route, StringComparer.OrdinalIgnoreCase))
                    screens.Add(screen with { Route = route, DividerBefore = divider,
                        Group = route.StartsWith("/support", StringComparison.Ordinal) ? "Support" : "Talk" });
            }
            Add("/chat", new("chat", "Chat", "list", "Direct messages and group chats with the people who use this app.", () => new ChatView(session)));
            Add("/meetings", new("meetings", "Meetings", "contract", "Schedule meetings, invite people (by e-mail too) and join the video call.", () => new MeetingsView(session)));
            // Support and Support Tickets follow, after a divider, in the same module.
            Add("/support", new("support", "Support", "customer", "Ask for help: a support person can see your screen and, if you allow it, take control.", () => WebOnly("Support", "Screen sharing with the support team runs in the browser, which can show your screen and lets you allow or stop control.", "/support")), divider: true);
            Add("/support/tickets", new("tickets", "Support Tickets", "order_item", "Raise a ticket, follow its progress, and accept the answer with your feedback.", () => new TicketsView(session)));
            return screens;
        }
        if (session.Menu is not null)
        {
            foreach (var item in ModuleMenu.Screens(session, module.Key, module.Entities))
            {
                var def = item.Native;
                // A web item with a Native definition opens the entity screen. A route in
                // WindowsScreens opens the desktop view, and anything else falls back to the web
                // screen.
                Func<View> build = def is not null ? () => new EntityWorkspaceView(session, def)
                    : WindowsScreens.TryGetValue(item.Route, out var own) ? () => own(session)
                    : () => new WebScreenView(session, item.Route);
                // Without a Native key, the route becomes the key: "/reports/day-book" gives
                // "reports-day-book". That key is what current and the pin ids store.
                screens.Add(new(item.Native?.Key ?? item.Route.Trim('/').Replace('/', '-'),
                    item.Caption, item.Icon, item.Description, build, item.DividerBefore, item.Route, item.Group));
            }
            return screens;
        }
        if (module.Key != "Contracting")
        {
            // Modules without a web menu yet keep their own entity order.
            screens.AddRange(module.Entities.Select(def => EntityScreen(def, session.CanOpen, def.Route ?? "/" + module.Key.ToLowerInvariant() + "/" + def.Key)).OfType<Screen>());
            return screens;
        }
        foreach (var (key, route) in ContractingOrder)
        {
            var def = module.Entities.FirstOrDefault(e => e.Key == key);
            // Entities missing from the module are skipped, so ContractingOrder only sets the
            // order and never invents screens.
            if (def is null) continue;
            if (EntityScreen(def, session.CanOpen, route) is Screen screen)
                screens.Add(key == "suppliers" ? screen with { DividerBefore = true } : screen);
        }
        // The reports and the company setup, each when the account may open its route.
        void AddWindows(string route, Screen screen)
        {
            if (session.CanOpen(route)) screens.Add(screen with { Route = route });
        }
        AddWindows("/contracting/auditor-extract",
            new("auditor-extract", "Auditor Extract", "report", "Every invoice, purchase bill and receipt in a period, with totals.",
                () => new ReportView(session, "auditor-extract", optionalPeriod: false)));
        AddWindows("/reports/day-book",
            new("day-book", "Day Book", "list", "Every day that had anything processed on it, with the day's net cash flow.",
                () => new ReportView(session, "day-book", optionalPeriod: false)));
        AddWindows("/reports/project-profit",
            new("project-profit", "Project Profit/Loss", "kpi_scorecard", "Every project's quoted, invoiced, received and cost figures with profit and margin.",
                () => new ReportView(session, "project-profit", optionalPeriod: true)));
        AddWindows("/contracting/company-setup",
            new("company-setup", "Company Setup", "organization", "Company name, address, GSTIN and bank details printed on the documents.",
                () => new CompanySetupView(session)));
        return screens;
    }

    // An entity's own screen, or nothing when the account may not open its route.
    Screen? EntityScreen(EntityDef def, Func<string, bool> canOpen, string route)
        => canOpen(route)
            ? new(def.Key, def.Plural, def.Icon, def.Description, () => new EntityWorkspaceView(session, def), Route: route)
            : null;

    protected override async Task OnHelpRequestedAsync()
    {
        if (help.IsVisible) { CloseHelp(); return; }

        // The menu is folded so it does not sit over the help panel.
        FoldMenu();
        helpOutside.IsVisible = true;
        help.IsVisible = true;
        await help.OpenedAsync();
    }

    void CloseHelp()
    {
        help.Closed();
        help.IsVisible = false;
        helpOutside.IsVisible = false;
    }

    // A dashboard link opens the menu screen with that route, or the web page in the
    // browser when no menu screen has it.
    void OpenRouteOrBrowser(string route)
    {
        // The query part is ignored when looking for the screen.
        var path = route.Split('?')[0];
        if (FindScreen(path) is (var module, var screen))
        {
            ShowScreen(module, screen);
            return;
        }
        // The returned task is not awaited, so a failure to start the browser goes unseen here.
        Launcher.Default.OpenAsync(new Uri(session.ServerUrl.TrimEnd('/') + route));
    }

    // Values carried from one screen to the next it opens, once ShowScreen builds that one.
    System.Text.Json.Nodes.JsonObject? pendingPrefill;

    // The menu screen a web route opens - asked of each module's own screens.
    (IMobileModule, Screen)? FindScreen(string route)
    {
        foreach (var module in modules.Where(HasAccess))
        {
            // Trailing slashes are ignored on both sides and case is ignored, so "/chat/" finds
            // "/chat". The first matching module wins.
            if (ScreensOf(module).FirstOrDefault(s => string.Equals(s.Route?.TrimEnd('/'),
                route.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) is { } screen)
                return (module, screen);
        }
        return null;
    }

    // A route the help panel asks for opens its menu screen, or else a toast says where
    // to find it on the web.
    void OpenRoute(string route)
    {
        CloseHelp();
        foreach (var module in modules.Where(HasAccess))
        {
            if (ScreensOf(module).FirstOrDefault(s => string.Equals(s.Route?.TrimEnd('/'),
                route.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) is not { } screen) continue;
            { ShowScreen(module, screen); return; }
        }
        Toast("That screen is on the web only for now - open " + session.ServerUrl.TrimEnd('/')
            + route + " in the browser.", BestTheme.Primary);
    }

    // A screen may hold typed work; asks before leaving it, and keeps a draft when told to.
    async Task<bool> MayLeaveAsync()
    {
        // Only entity workspaces are checked for unsaved work; any other screen is left at once.
        if (content.Content is not EntityWorkspaceView workspace || !workspace.HasUnsavedWork) return true;
        if (!await DisplayAlertAsync("Unsaved Changes", "Modified information - would you like to save?", "Save", "Cancel")) return false;
        // current is "module/key" for a screen, which is turned into the title for the toast. A
        // plain key is shown as it is.
        var left = current.Contains('/') ? ScreenTitle(current) : current;
        if (workspace.KeepDraft())
        {
            Toast("Draft saved - " + left, BestTheme.Success);
            return true;
        }
        Toast("The draft of " + left + " could not be saved - staying here so nothing is lost.", BestTheme.Danger);
        // If the draft cannot be kept, the user stays on the screen so nothing is lost.
        return false;
    }

    /// <summary>
    /// When no screen matches, the tuple's default Title is null, and the key itself is shown.
    /// </summary>
    string ScreenTitle(string key) => modules.SelectMany(m => ScreensOf(m).Select(s => (m.Key + "/" + s.Key, s.Title)))
        .FirstOrDefault(x => x.Item1 == key).Title ?? key;

    /// <summary>
    /// Each call starts its own 3.5 s timer. An earlier timer can hide a newer toast before its
    /// full time is up.
    /// </summary>
    async void Toast(string text, Color color)
    {
        toast.Text = text;
        toast.BackgroundColor = color;
        toast.IsVisible = true;
        await Task.Delay(3500);
        toast.IsVisible = false;
    }

    async void ShowHome()
    {
        if (!await MayLeaveAsync()) return;
        var reachable = modules.Where(HasAccess).ToList();
        // The card of the module just left stays selected.
        int record = reachable.FindIndex(m => current == m.Key || current.StartsWith(m.Key + "/", StringComparison.Ordinal));
        current = "home";
        SetPath([]);
        SetRailPage(false);
        // The home is the module cards, with the dashboard above them when Contracting is there.
        var home = reachable.Any(m => m.Key == "Contracting") ? new HomeDashboardView(session, OpenRouteOrBrowser) : null;
        var cards = Cards.Column(reachable.Select(m => Cards.Card(m.Icon, m.Title, m.Description, () =>
        { ShowModule(m); return Task.CompletedTask; })), Math.Max(0, record), home);
        content.Content = cards;
        FocusCards(cards);
        RebuildMenu();
    }

    // The card grid on screen, whether it is the whole work area or the first card of a
    // list whose search row sits above it - the keyboard must not care which.
    CardGrid? CardsOnShow => content.Content switch
    {
        ScrollView { Content: CardGrid grid } => grid,
        ScrollView { Content: Layout { Children: { } children } } => children.OfType<CardGrid>().FirstOrDefault(),
        _ => null,
    };

    // Ctrl+Alt+Up: one level up - from a screen to its module's cards, from a module's
    // cards to the home cards.
    void UpOneLevel()
    {
        var parts = current.Split('/');
        // Keys are matched to a module exactly. On the home page "home" matches none, so the keys
        // do nothing there.
        if (modules.FirstOrDefault(m => m.Key == parts[0]) is not IMobileModule module) return;
        if (parts.Length > 1) ShowModule(module); else ShowHome();
    }

    static bool Down(Windows.System.VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    // Typing happens in text fields; the arrow keys belong to the caret there, not to
    // navigation.
    static bool TypingInABox(Microsoft.UI.Xaml.UIElement root) => root.XamlRoot is { } xaml
        && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xaml) is Microsoft.UI.Xaml.Controls.TextBox or Microsoft.UI.Xaml.Controls.PasswordBox;

    // A desktop card page is keyboard-first - the cards take the focus at once.
    void FocusCards(ScrollView scroll)
    {
        // Before the page is on screen there is no platform view to focus, so the focus waits for
        // the handler to arrive.
        if (scroll.Handler is null)
        {
            scroll.HandlerChanged += (_, _) => Dispatcher.Dispatch(() => FocusCard(scroll));
            return;
        }
        Dispatcher.Dispatch(() => FocusCard(scroll));
    }

    void FocusCard(ScrollView scroll)
    {
        if (scroll.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Control view)
        {
            view.IsTabStop = true;
            view.UseSystemFocusVisuals = false;     // the selected tile has its own highlight
            view.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }
    }

    /// <summary>
    /// A module counts as reachable only when it has at least one screen the account may open. This
    /// rebuilds the screen list on every call.
    /// </summary>
    bool HasAccess(IMobileModule module) => ScreensOf(module).Count > 0;

    View WebOnly(string title, string text, string route)
    {
        return new VerticalStackLayout { Spacing = 12, Padding = 24, Children =
        {
            new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong },
            new Label { Text = text, FontSize = 14, TextColor = BestTheme.TextMuted },
            new Button { Text = "Open in the browser", HeightRequest = 38, CornerRadius = 6,
                BackgroundColor = BestTheme.Primary, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Start,
                Command = new Command(async () => await Launcher.Default.OpenAsync(new Uri(session.ServerUrl.TrimEnd('/') + route))) },
        } };
    }

    async void ShowModule(IMobileModule module)
    {
        // The screen just left is read after the leave check; its card stays selected.
        if (!await MayLeaveAsync()) return;
        // The part after "module/" is the screen key whose card stays selected. It is null when
        // coming from elsewhere, which finds nothing and falls back to the first card.
        var leftScreen = current.StartsWith(module.Key + "/", StringComparison.Ordinal) ? current[(module.Key.Length + 1)..] : null;
        current = module.Key;
        expanded.Clear();
        expanded.Add(module.Key);
        SetPath([(module.Title, null, null)]);
        var screens = ScreensOf(module);
        // A module with no screens still shows one card of its own, which does nothing when
        // clicked.
        var buttons = screens.Count == 0
            ? new[] { Cards.Card(module.Icon, module.Title, module.Description, () => Task.CompletedTask) }
            : screens.Select(screen => Cards.Card(screen.Icon, screen.Title, screen.Description, () =>
            { ShowScreen(module, screen); return Task.CompletedTask; })).ToArray();
        // Screens in groups show as grouped cards.
        var grid = screens.Any(x => x.Group is not null)
            ? GroupedCards.Column(ModuleMenu.Sections(screens, x => x.Group).Select(x => (x.Item1, (IReadOnlyList<View>)x.Item2.Select(screen => Cards.Card(screen.Icon, screen.Title, screen.Description, () =>
            { ShowScreen(module, screen); return Task.CompletedTask; })).ToList())).ToList())
            : Cards.Column(buttons, Math.Max(0, screens.ToList().FindIndex(x => x.Key == leftScreen)));
        content.Content = grid;
        RebuildMenu();
        SetRailPage(false);
        FocusCards(grid);
    }

    async void ShowScreen(IMobileModule module, Screen screen)
    {
        // current is only changed after the leave check, so a refusal keeps the path, the menu and
        // the screen as they were.
        var carried = pendingPrefill;
        pendingPrefill = null;
        if (!await MayLeaveAsync()) return;
        current = module.Key + "/" + screen.Key;
        expanded.Clear();
        expanded.Add(module.Key);
        SetPath([(module.Title, null, () => ShowModule(module)), (screen.Title, null, null)]);
        var built = screen.Build();
        // A record screen may ask to open another screen with values; those are handed to
        // the next record screen built here.
        if (built is EntityWorkspaceView workspace)
        {
            workspace.OpenOtherRequested += (route, values) =>
            {
                if (FindScreen(route) is (var targetModule, var targetScreen))
                {
                    // The values are parked in the field because the new workspace is built inside
                    // the next ShowScreen, after its own leave check. That ShowScreen takes them
                    // before the check, so a refusal drops them.
                    pendingPrefill = values;
                    ShowScreen(targetModule, targetScreen);
                }
            };
            if (carried is not null)
            {
                // The values are cleared before use, so one set reaches exactly one screen.
                pendingPrefill = null;
                workspace.PrefillWhenReady(carried);
            }
        }
        content.Content = built;
        RebuildMenu();
        // Set last, because FoldMenu inside it reads railPage to choose the rail width.
        SetRailPage(true);
    }

    void RebuildMenu()
    {
        menu.Clear();
        menuWords.Clear();
        menuIndents.Clear();
        foreach (var module in modules.Where(HasAccess))
        {
            var screens = ScreensOf(module);
            bool isOpen = expanded.Contains(module.Key);
            // A module with screens gets an arrow that expands them in place.
            Action? toggle = screens.Count == 0 ? null : () =>
            {
                bool was = expanded.Contains(module.Key);
                // Clearing first means opening one module closes any other.
                expanded.Clear();                     // only one module expands at a time
                if (!was) expanded.Add(module.Key);
                OpenMenu();
                RebuildMenu();
            };
            bool active = current == module.Key || current.StartsWith(module.Key + "/", StringComparison.Ordinal);
            // A module with screens opens and closes in the menu rather than opening its cards;
            // only a module without screens navigates.
            menu.Add(MenuRow(module.Icon, module.Title, true, active, toggle ?? (() => ShowModule(module)), toggle, isOpen));
            if (!isOpen) continue;
            // This module's own screens, indented under it.
            // A group's header folds its screens too, and remembers whether it is open.
            string? openGroup = null;
            bool groupShown = true;
            foreach (var screen in screens)
            {
                var target = screen;
                if (screen.Group is { } head)
                {
                    // Groups are found by runs of equal names, so a group split by other screens
                    // gets a second header.
                    if (!string.Equals(head, openGroup, StringComparison.Ordinal))
                    {
                        openGroup = head;
                        var key = module.Key + "|" + head;
                        bool holding = screens.Any(x => x.Group == head && current == module.Key + "/" + x.Key);
                        // A group the user has opened or closed keeps that choice. Otherwise it
                        // starts open only when it holds the current screen.
                        groupShown = menuGroups.TryGetValue(key, out var remembered) ? remembered : holding;
                        var shown = groupShown;
                        menu.Add(GroupRow(head, screens.Count(x => x.Group == head), shown, () =>
                        {
                            menuGroups[key] = !shown;
                            RebuildMenu();
                        }));
                    }
                    if (!groupShown) continue;
                }
                else
                {
                    openGroup = null;
                    groupShown = true;
                }
                // Dividers are drawn for ungrouped screens only; inside a group the header already
                // separates them.
                if (screen.Group is null && screen.DividerBefore) menu.Add(new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder, Margin = new(10, 4) });
                menu.Add(MenuRow(screen.Icon, screen.Title, false, current == module.Key + "/" + screen.Key,
                    () => ShowScreen(module, target), null, false, indent: 14));
            }
        }
        // New rows start with their labels set to match the menu's state, so rows built while
        // folded show only icons.
        ShowWide(menuOpen);     // a freshly built row shows its labels only wide
    }

    // A group's fold row: a chevron, the group's name and how many screens it holds.
    View GroupRow(string group, int count, bool open, Action toggle)
    {
        var arrow = new Label { Text = open ? "\uE70D" : "\uE76C",
            FontFamily = RoundButton.IconFont, FontSize = 9, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center };
        var name = new Label { Text = group.ToUpperInvariant(), FontSize = 11, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.6, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center };
        var total = new Label { Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 11,
            TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End };
        var label = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 6, Padding = new(24, 6, 10, 2), Children = { arrow.Column(0), name.Column(1), total.Column(2) } };
        ToolTipProperties.SetText(label, (open ? "Close " : "Open ") + group);
        menuWords.Add(label);
        label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(toggle) });
        return label;
    }

    // One row of the menu: an edge marking the current row, the icon and the words, and
    // at module rows an arrow that expands the module's own screens in place.
    View MenuRow(string icon, string text, bool bold, bool active, Action open, Action? toggle, bool isOpen, double indent = 0)
    {
        var edge = new BoxView { WidthRequest = 3, Color = active ? BestTheme.Primary : Colors.Transparent, VerticalOptions = LayoutOptions.Fill };
        var image = new Microsoft.Maui.Controls.Image
        {
            Source = BestImages.Source(icon + ".svg"),
            WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center,
        };
        if (indent > 0) menuIndents.Add(image);
        var label = new Label
        {
            Text = text,
            FontSize = 14,
            FontAttributes = bold || active ? FontAttributes.Bold : FontAttributes.None,
            TextColor = active ? BestTheme.Primary : BestTheme.TextStrong,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        menuWords.Add(label);
        var grid = new Grid
        {
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 10,
            Children = { edge.Column(0), image.Column(1), label.Column(2) },
        };
        if (toggle is not null)
        {
            var arrow = new Label { Text = isOpen ? "\uE70D" : "\uE76C", FontFamily = RoundButton.IconFont, FontSize = 11,
                TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, Padding = new(8, 0) };
            ToolTipProperties.SetText(arrow, isOpen ? "Fold" : "Show its screens");
            menuWords.Add(arrow);
            grid.Children.Add(arrow.Column(3));
        }
        var cell = new Border
        {
            BackgroundColor = active ? BestTheme.PrimaryLight : Colors.Transparent,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Padding = new(0, 9, 6, 9),
            Content = grid,
        };
        ToolTipProperties.SetText(cell, text);
        cell.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(open) });
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) => cell.BackgroundColor = BestTheme.PrimaryLight;
        hover.PointerExited += (_, _) => cell.BackgroundColor = active ? BestTheme.PrimaryLight : Colors.Transparent;
        cell.GestureRecognizers.Add(hover);
        return cell;
    }
}

/// <summary>
/// SetColumn returns void, so it cannot sit inside a Children initializer. This returns the view to
/// make that possible.
/// </summary>
file static class ViewCell
{
    // SetColumn returns void, so Children initialisation needs this.
    public static View Column(this View view, int column) { Grid.SetColumn(view, column); return view; }
}
