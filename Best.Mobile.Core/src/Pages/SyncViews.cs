using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Best.Mobile.Core.Services;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// A pulsing placeholder shown while a page loads.
/// </summary>
public sealed class SkeletonView : ContentView
{
    private bool running;
    private readonly List<View> shapes = new();

    public SkeletonView(int rows = 6)
    {
        var stack = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(12, 8) };
        for (var i = 0; i < rows; i++)
        {
            stack.Add(Card(i));
        }

        Content = stack;
        // The placeholder lets taps through to whatever lies beneath it.
        InputTransparent = true;
    }

    private View Bar(double width, double height)
    {
        var shape = new BoxView
        {
            Color = Color.FromArgb("#E6DDF0"),
            HeightRequest = height,
            WidthRequest = width,
            HorizontalOptions = LayoutOptions.Start,
            CornerRadius = 4
        };
        // Every bar is tracked so the pulse can fade them all together.
        shapes.Add(shape);
        return shape;
    }

    private View Card(int index)
    {
        var lines = new VerticalStackLayout { Spacing = 8 };
        // The widths vary by row index so the rows do not look identical; for index 2 the bars are
        // 150 + 46 % 90 = 196 and 210 + 62 % 70 = 272.
        lines.Children.Add(Bar(150 + (index * 23) % 90, 14));
        lines.Children.Add(Bar(210 + (index * 31) % 70, 10));

        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        row.Add(lines, 0, 0);

        var chip = Bar(64, 14);
        chip.VerticalOptions = LayoutOptions.Center;
        row.Add(chip, 1, 0);

        return new Border { Style = BestTheme.CardStyle, Padding = new Thickness(14, 12), Content = row };
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Losing the handler stops the pulse loop at its next check; the running flag keeps a
        // handler change from starting a second loop.
        if (Handler is null)
        {
            running = false;
            return;
        }

        if (!running)
        {
            running = true;
            _ = PulseAsync();
        }
    }

    private async Task PulseAsync()
    {
        var fadeOut = false;
        while (running)
        {
            // A hidden placeholder polls every 400 ms instead of animating, and it resumes pulsing
            // once it is visible again.
            if (!IsVisible)
            {
                await Task.Delay(400);
                continue;
            }

            // The first pass fades every shape down to 0.45 opacity; later passes alternate
            // between full and dimmed.
            var target = fadeOut ? 1 : 0.45;
            // The extra 800 ms delay makes each pass last at least 800 ms even when there are no
            // shapes or a fade ends early, so the loop cannot spin.
            await Task.WhenAll(
                shapes.Select(s => s.FadeToAsync(target, 800, Easing.SinInOut)).Append(Task.Delay(800)));
            fadeOut = !fadeOut;
        }
    }
}

/// <summary>
/// The status bar every page shows with the current sync state. On Windows the bar is hidden and the
/// same information is reported through <see cref="Notice"/> instead.
/// </summary>
public sealed class SyncBar : ContentView
{
    private readonly SessionService session;
    private readonly INavigation navigation;
    /// <summary>
    /// The same label feeds the bar, CurrentText and the notices.
    /// </summary>
    private readonly Label text = new() { FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
    private readonly Border strip;
    private string? lastKind;

    /// <summary>
    /// Raised on Windows when the sync state changes in a way the user should hear about: the text, the
    /// colour to show it in, and what tapping it does.
    /// </summary>
    public event Action<string, Color, Func<Task>>? Notice;

    /// <summary>
    /// What the bar is currently showing, worded for clicking rather than tapping.
    /// </summary>
    public string CurrentText => text.Text?.Replace("tap to", "click to") ?? string.Empty;

    /// <summary>
    /// True on Windows, where this bar is not shown and <see cref="Notice"/> reports the state instead.
    /// </summary>
    private readonly bool asToast = DeviceInfo.Platform == DevicePlatform.WinUI;

    public SyncBar(SessionService session, INavigation navigation)
    {
        this.session = session;
        this.navigation = navigation;

        strip = new Border { StrokeThickness = 0, Padding = new Thickness(12, 5), Content = text };
        strip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await TappedAsync()) });
        Content = strip;
        // On Windows the bar stays hidden but still refreshes, because its text and colours supply
        // the notices.
        IsVisible = !asToast;
    }

    /// <summary>
    /// async void: exceptions from the first refresh are not seen by the caller. Each Attach must
    /// be paired with Detach, or the handlers run twice.
    /// </summary>
    public async void Attach()
    {
        session.Engine.Changed += OnChanged;
        session.Synced += OnSynced;
        Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += OnConnectivity;
        await RefreshAsync();
    }

    public void Detach()
    {
        session.Engine.Changed -= OnChanged;
        session.Synced -= OnSynced;
        Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged -= OnConnectivity;
    }

    /// <summary>
    /// Engine, session and connectivity events may arrive off the UI thread, so the refresh is
    /// marshalled back to it.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) =>
        MainThread.BeginInvokeOnMainThread(async () => await RefreshAsync());

    /// <summary>
    /// A finished sync refreshes the bar the same way an engine change does.
    /// </summary>
    private void OnSynced(object? sender, Offline.SyncReport e) => OnChanged(sender!, EventArgs.Empty);

    /// <summary>
    /// A change in connectivity refreshes the bar so it does not keep showing a stale connection state.
    /// </summary>
    private void OnConnectivity(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e) =>
        OnChanged(sender!, EventArgs.Empty);

    private async Task RefreshAsync()
    {
        var status = await session.Engine.StatusAsync();
        var (message, background, color) = Describe(status);
        text.Text = message;
        text.TextColor = color;
        strip.BackgroundColor = background;

        if (!asToast) return;

        // A notice is raised only when the kind of state changes; while a sync is running the previous
        // kind is kept so a running sync does not override what was last reported.
        var kind = status.NeedsAttention > 0 ? "attention"
            : session.IsWorkingOffline ? "offline"
            : !session.HasNetwork ? "no-network"
            : session.Engine.IsRunning ? lastKind
            : status.Pending > 0 ? "pending"
            : "ok";
        // Repeated refreshes in the same state raise no second notice; a running sync keeps the
        // previous kind, so it never raises one either.
        if (kind == lastKind) return;
        // The first refresh after attaching has no previous kind, so a quiet start with only
        // pending changes stays silent, and reaching "ok" then counts as no outage.
        var first = lastKind is null;
        var wasDown = lastKind is "offline" or "no-network";
        lastKind = kind;

        if (kind == "ok")
        {
            // Going to "ok" raises a notice only after an offline or no-network state, so a normal
            // finished sync with nothing pending stays silent.
            if (wasDown) Notice?.Invoke("Back online  ·  " + message, BestTheme.Success, TappedAsync);
            return;
        }

        // Pending changes found at start-up are not announced; they are shown only when they
        // appear later in the session.
        if (first && kind == "pending") return;

        Notice?.Invoke(message.Replace("tap to", "click to"),
            kind == "pending" ? Color.FromArgb("#E0A800") : color,
            TappedAsync);
    }

    /// <summary>
    /// The text and colours for the current sync state, used both for the bar and for the notices.
    /// </summary>
    private (string Text, Color Background, Color Color) Describe(Offline.SyncStatus status)
    {
        // The pending count is worded with singular and plural forms; zero gives an empty string,
        // which the checks below test through its length.
        var pending = status.Pending switch
        {
            0 => string.Empty,
            1 => "1 change waiting to sync",
            var n => $"{n} changes waiting to sync"
        };

        if (status.NeedsAttention > 0)
            return ((status.NeedsAttention == 1
                    ? "1 draft needs correcting"
                    : $"{status.NeedsAttention} drafts need correcting") + "  ·  tap to review",
                BestTheme.Danger, Colors.White);

        if (session.IsWorkingOffline)
            return ("Working offline" + (pending.Length > 0 ? "  ·  " + pending : string.Empty) + "  ·  tap to sign in and sync",
                Colors.Orange, Colors.White);

        if (!session.HasNetwork)
            return ("No connection" + (pending.Length > 0 ? "  ·  " + pending : "  ·  changes you make are kept on this phone"),
                Colors.Orange, Colors.White);

        if (session.Engine.IsRunning)
            return ("Syncing...", BestTheme.PageBackground, BestTheme.TextMuted);

        if (pending.Length > 0)
            return (pending + "  ·  tap to sync now", Color.FromArgb("#FFF3CD"), Color.FromArgb("#7A5B00"));

        // The last sync time is shown in local time with the invariant culture, so the pattern
        // alone decides the wording.
        return (status.LastSyncUtc is { } last
                ? "Up to date  ·  synced " + last.ToLocalTime().ToString(AppFormats.DateTimePattern, CultureInfo.InvariantCulture)
                : "Not synced yet  ·  tap to sync",
            BestTheme.PageBackground, BestTheme.TextMuted);
    }

    /// <summary>
    /// Drafts that need correcting open the page that lists them; while working offline tapping signs
    /// out so the user can sign in and sync; anything else starts a sync.
    /// </summary>
    public async Task TappedAsync()
    {
        var status = await session.Engine.StatusAsync();
        // Drafts needing attention take priority over working offline, matching the bar's text for
        // the same state.
        if (status.NeedsAttention > 0)
        {
            await navigation.PushAsync(new SyncIssuesPage(session));
            return;
        }

        if (session.IsWorkingOffline)
        {
            await session.SignOutAsync();
            return;
        }

        // The bar shows "Syncing..." at once, before the engine reports that it is running.
        text.Text = "Syncing...";
        await session.SyncAsync();
    }
}

/// <summary>
/// The drafts whose changes did not reach the server, each with what to do about it: make the correction
/// and send it again, or give it up.
/// </summary>
public sealed class SyncIssuesPage : PageBase
{
    private readonly VerticalStackLayout list;
    private readonly Label none = new() { Text = "No drafts need correcting.", TextColor = BestTheme.TextMuted, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 30, 0, 0) };

    public SyncIssuesPage(SessionService session) : base(session, "Sync  >  Drafts to correct", showBack: true)
    {
        list = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(14, 14, 14, 24) };
        SetBody(new ScrollView { Content = list });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first keeps a reload from adding duplicate cards.
        list.Clear();
        var any = false;

        foreach (var def in Session.Entities)
        {
            foreach (var change in await Session.Store.ChangesAsync(def.Key))
            {
                // Only failed or conflicting changes are listed; all other statuses are skipped.
                if (change.Status is not "failed" and not "conflict") continue;

                any = true;
                // The record can be missing, for example when a create never reached the server;
                // Card then falls back to the entity title.
                var record = await Session.Data.GetAsync(def.Key, change.RecordId);
                list.Add(Card(def, change, record));
            }
        }

        if (!any) list.Add(none);
    }

    private View Card(Model.EntityDef def, Offline.PendingChange change, System.Text.Json.Nodes.JsonObject? record)
    {
        var conflict = change.Status == "conflict";
        var name = record is null ? def.Title : def.RowTitle(record);
        var serial = record is null ? string.Empty : Model.Values.Text(record, "serialNumber");

        var reason = conflict
            ? "Someone changed this on the server after you last saw it. Your change has not been sent."
            : change.LastError ?? "The server did not accept it.";

        var column = new VerticalStackLayout { Spacing = 3 };
        column.Add(new Label { Text = $"{def.Title}  ·  {name}", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong });

        if (serial.Length > 0)
        {
            // A serial that does not parse as a client reference is shown as it is.
            var origin = Offline.ClientReference.Parse(serial)?.Describe();
            column.Add(new Label { Text = origin is null ? serial : "Made on this phone  ·  " + origin, FontSize = 11, TextColor = BestTheme.TextMuted });
        }

        column.Add(new Label { Text = reason, FontSize = 13, TextColor = conflict ? Colors.DarkOrange : BestTheme.Danger });
        column.Add(new Label { Text = "Tap to choose what to do", FontSize = 11, TextColor = BestTheme.Primary, FontAttributes = FontAttributes.Bold });

        var card = new Border { Style = BestTheme.CardStyle, Content = column };
        card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await ChooseAsync(def, change, conflict)) });
        return card;
    }

    private async Task ChooseAsync(Model.EntityDef def, Offline.PendingChange change, bool conflict)
    {
        if (conflict)
        {
            // ConflictJson holds the server's copy; when it is absent the prompt uses a generic
            // wording.
            var server = change.ConflictJson is null ? null : System.Text.Json.Nodes.JsonNode.Parse(change.ConflictJson)?.AsObject();
            var theirs = server is null ? "the server's version" : "the server's version (" + def.RowTitle(server) + ")";

            var pick = await DisplayActionSheetAsync($"Keep your version, or take {theirs}?", "Decide later", null,
                "Keep my version", "Use the server's version");
            // True keeps the local version and false takes the server's; cancelling leaves
            // everything unchanged and skips the reload.
            if (pick == "Keep my version") await Session.Data.ResolveConflictAsync(def.Key, change.RecordId, true);
            else if (pick == "Use the server's version") await Session.Data.ResolveConflictAsync(def.Key, change.RecordId, false);
            else return;
        }
        else
        {
            var pick = await DisplayActionSheetAsync("This draft was not accepted. Correct it and send again, or give it up?", "Decide later", null,
                "Re-do it (open the draft)", "Give up this draft");
            if (pick == "Re-do it (open the draft)")
            {
                // Editing returns without reloading or syncing; the list reloads when the page
                // appears again.
                await Navigation.PushAsync(new EntityEditPage(Session, def, change.RecordId, _ => { }));
                return;
            }

            if (pick != "Give up this draft") return;

            // The warning depends on the operation: a create is removed completely, while other
            // changes fall back to the server's version.
            if (!await DisplayAlertAsync("Give up", change.Op == "create"
                    ? "This record was made on the phone and never reached the server. It will be removed."
                    : "The change will be dropped and the server's version kept.", "Give up", "Cancel"))
                return;

            await Session.Data.DiscardAsync(def.Key, change.RecordId);
        }

        // Reload before the sync, which is not awaited, so the handled card disappears at once.
        await LoadAsync();
        _ = Session.SyncAsync();
    }
}

/// <summary>
/// Tells the user, on whichever page is showing, that the last sync found changes the server rejected
/// or that conflict with the server, and offers to open the drafts that need correcting.
/// </summary>
public static class SyncNotifier
{
    /// <summary>
    /// Connects the session's attention notices to an alert on the current page.
    /// </summary>
    public static void Attach(SessionService session) =>
        session.AttentionNeeded += (_, counts) => MainThread.BeginInvokeOnMainThread(
            async () => await ShowAsync(session, counts.Item1, counts.Item2));

    private static async Task ShowAsync(SessionService session, int rejected, int conflicts)
    {
        if (Application.Current?.Windows.FirstOrDefault()?.Page is not { } root) return;

        // Inside a navigation stack the alert goes on the top page. If that page is null, the
        // navigation page itself is used.
        var page = root is NavigationPage nav ? nav.CurrentPage ?? nav : root;
        // Nothing is shown when nobody is signed in.
        if (page is null || session.Current is null) return;

        var lines = new List<string>();
        if (rejected > 0)
            lines.Add(rejected == 1
                ? "1 change was not accepted by the server. It is kept as a draft with the reason."
                : $"{rejected} changes were not accepted by the server. They are kept as drafts with the reasons.");
        if (conflicts > 0)
            lines.Add(conflicts == 1
                ? "1 record was changed on the server after you last saw it. Your change is kept, not sent."
                : $"{conflicts} records were changed on the server after you last saw them. Your changes are kept, not sent.");

        if (!await page.DisplayAlertAsync("Sync found a problem",
                string.Join(Environment.NewLine + Environment.NewLine, lines)
                + Environment.NewLine + Environment.NewLine + "Open the drafts to correct them and send again?",
                "Open drafts", "Later"))
            return;

        // If the drafts page is already showing, no second copy is pushed.
        if (page is not SyncIssuesPage)
            await page.Navigation.PushAsync(new SyncIssuesPage(session));
    }
}
