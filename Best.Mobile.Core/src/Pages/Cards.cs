namespace Best.Mobile.Core.Pages;

/// <summary>Lays cards out in as many columns as the width holds, and keeps one of them lit as the selected one.
/// See <see cref="Cards"/>.</summary>
public sealed class CardGrid : ContentView
{
    const double MinWidth = 220, Gap = 16;
    readonly IReadOnlyList<View> cards;
    readonly ScrollView? scroll;
    readonly Grid grid;
    int columns;

    /// <summary>The selected card: its outline a brighter line for as long as it is the one.</summary>
    public int Selected { get; private set; }

    /// <summary>The cards in a grid. <paramref name="lit"/> is the one of them to light first;
    /// <see cref="CardGrid.Select"/> hands it to another after.</summary>
    public CardGrid(IEnumerable<View> cards, int lit = 0, ScrollView? scroll = null)
    {
        // The cards are copied into a list, so indexes stay fixed even if the caller's sequence
        // changes.
        this.cards = cards.ToList();
        this.scroll = scroll;
        grid = new Grid { ColumnSpacing = Gap, RowSpacing = Gap, Padding = new Thickness(0, 12, 0, 2) };
        Content = grid;
        SizeChanged += OnSizeChanged;
        // With no cards nothing is lit, and Selected stays 0 even though there is no card 0.
        if (this.cards.Count > 0)
            Select(lit);
    }

    /// <summary>Puts the hold on one of the cards: the one before lets go, and the one after brightens — and is scrolled
    /// into view, when the layout lives in a scroller.</summary>
    public void Select(int index)
    {
        if (cards.Count == 0)
            return;
        // Any index is accepted, including −1 or one past the end, and lands on the nearest card.
        index = Math.Clamp(index, 0, cards.Count - 1);
        // Selected is range-checked because it can be left over from before the cards were set.
        if (Selected >= 0 && Selected < cards.Count && cards[Selected] is Border before)
            Cards.Light(before, false);
        Selected = index;
        var view = cards[index];
        if (view is Border card)
        {
            Cards.Light(card, true);
            // Scrolling is dispatched so it runs after the current layout pass.
            if (scroll is not null && Width > 0) // only once it has been laid out, when it knows where it is — or there is nothing to scroll to
                Dispatcher.Dispatch(async () => await scroll.ScrollToAsync(card, ScrollToPosition.MakeVisible, animated: true));
        }
    }

    /// <summary>The next card in the row, or the one before it when <paramref name="by"/> is negative. Without
    /// <paramref name="wrap"/> the walk stops at the first and the last; with it, it goes around.</summary>
    public void Step(int by, bool wrap = false)
    {
        if (cards.Count == 0)
            return;
        Select(wrap
            ? ((Selected + by) % cards.Count + cards.Count) % cards.Count
            : Math.Clamp(Selected + by, 0, cards.Count - 1));
    }

    /// <summary>The card a row on, or the last card when stepping down into a shorter last row. Past the first or the
    /// last row nothing changes.</summary>
    public void StepRow(int by)
    {
        // A row step moves by one column count, treated as at least one, so it still works before
        // the first Arrange has set columns.
        var up = Selected + by * Math.Max(1, columns);
        if (up >= 0 && up < cards.Count)
            Select(up);
        else if (by > 0 && Selected / Math.Max(1, columns) < (cards.Count - 1) / Math.Max(1, columns))
            Select(cards.Count - 1); // the row below is shorter and has no card under this one
    }

    /// <summary>Opens the selected card, the way a tap on it does.</summary>
    public Task OpenSelectedAsync() => Selected >= 0 && Selected < cards.Count ? Cards.OpenAsync(cards[Selected]) : Task.CompletedTask;

    void Arrange()
    {
        // Before the first layout there is no width, so the columns are reckoned for 880 across.
        // The grid's side padding is not room for cards.
        var width = Width > 0 ? Width - grid.Padding.HorizontalThickness : 880;
        // Columns are counted as if each card needed MinWidth plus one gap, with one gap added
        // back because n cards have only n − 1 gaps between them. For example, a width of 880
        // gives (880 + 16) / 236, which floors to 3 columns; at least one column is always kept.
        var n = Math.Max(1, (int)Math.Floor((width + Gap) / (MinWidth + Gap)));
        // Cards are only re-placed when the column count changes, so a resize within the same
        // count leaves the grid as it is.
        if (n == columns)
            return;

        columns = n;
        grid.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var i = 0; i < cards.Count; i++)
        {
            if (i % columns == 0)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Stretching each card to the full row height keeps cards in the same row the same
            // height.
            cards[i].VerticalOptions = LayoutOptions.Fill; // so the last card of a ragged row lines up with the ones above it
            grid.Add(cards[i], i % columns, i / columns);
        }
    }

    void OnSizeChanged(object? sender, EventArgs e) => Arrange();
}

/// <summary>Cards that open a page: a column of rows on a phone and a <see cref="CardGrid"/> on the desktop.</summary>
public static class Cards
{
    /// <summary>
    /// These are weak tables, so a card that is no longer referenced drops out of both without
    /// being removed.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<View, Func<Task>> Opens = new();
    /// <summary>
    /// A card's presence in this table is what marks it lit, so the stored value is never read. The
    /// hover handler checks it so that leaving a card keeps the lit glow.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Border, object> LitCards = new();

    /// <summary>An icon, a title and one line of what is on the page it opens: a full-width row on a phone and a card in
    /// a grid on the desktop, with the hover and the glow both.</summary>
    public static View Card(string icon, string title, string? description, Func<Task> open)
    {
        View row;
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
                ColumnSpacing = 10,
                RowSpacing = 7,
            };
            ((Grid)row).Add(new Image { Source = BestImages.Source(icon + ".svg"), WidthRequest = 32, HeightRequest = 32, VerticalOptions = LayoutOptions.Center }, 0, 0);
            ((Grid)row).Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center }, 1, 0);
            // The description spans both columns so it can run under the icon and use the full
            // card width.
            var about = new Label { Text = description, FontSize = 13, TextColor = BestTheme.TextMuted, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation };
            ((Grid)row).Add(about, 0, 1);
            Grid.SetColumnSpan(about, 2);
        }
        else
        {
            var words = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
            words.Add(new Label { Text = title, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong });
            words.Add(new Label { Text = description, FontSize = 13, TextColor = BestTheme.TextMuted });
            row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 14,
            };
            ((Grid)row).Add(new Image { Source = BestImages.Source(icon + ".svg"), WidthRequest = 40, HeightRequest = 40, VerticalOptions = LayoutOptions.Center }, 0, 0);
            ((Grid)row).Add(words, 1, 0);
        }

        var card = new Border { Style = BestTheme.CardStyle, Content = row };
        // Card padding is set only on the desktop, where the card sits in a grid.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
            card.Padding = new Thickness(18, 16);
        card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await open()) });
        AddHoverGlow(card);
        // Recording the action lets OpenAsync and keyboard opening run the same action as a tap.
        Opens.AddOrUpdate(card, open);
        return card;
    }

    /// <summary>Opens a card the way a tap does; a view that is not a card does nothing.</summary>
    public static Task OpenAsync(View card) => Opens.TryGetValue(card, out var open) ? open() : Task.CompletedTask;

    /// <summary>Marks the card as the lit one, or lets it go, and sets its outline, background and glow to match.</summary>
    public static void Light(Border card, bool on)
    {
        if (on)
            LitCards.AddOrUpdate(card, true);
        else
            LitCards.Remove(card);
        Glow(card, on);
    }

    static void Glow(Border card, bool on)
    {
        card.Stroke = on ? BestTheme.Primary : BestTheme.CardBorder;
        card.BackgroundColor = on ? BestTheme.PrimaryLight : BestTheme.CardBackground;
        card.Shadow = on
            ? new Shadow { Brush = BestTheme.Primary, Radius = 18, Opacity = 0.45f, Offset = new Point(0, 0) }
            : null;
    }

    public static void AddHoverGlow(Border card)
    {
        var pointer = new PointerGestureRecognizer();
        // Hovering shows the lit look without changing which card is selected.
        pointer.PointerEntered += (_, _) => Glow(card, true);
        // When the pointer leaves, the card goes back to lit or unlit depending on whether it is
        // the selected card, not just to unlit.
        pointer.PointerExited += (_, _) => Glow(card, LitCards.TryGetValue(card, out _));
        card.GestureRecognizers.Add(pointer);
    }

    public static ScrollView Column(IEnumerable<View> cards, int lit = 0, View? below = null)
    {
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            var scroll = new ScrollView();
            var grid = new CardGrid(cards.ToList(), lit, scroll);
            scroll.Content = below is null ? grid : new VerticalStackLayout { Spacing = 0, Children = { grid, below } };
            return scroll;
        }
        VerticalStackLayout all = new() { Spacing = 10, Padding = new Thickness(14, 14, 14, 24) };
        foreach (var card in cards) all.Add(card);
        if (below is not null) all.Add(below);
        return new ScrollView { Content = all };
    }
}

/// <summary>Cards in groups, each under a heading that folds its group away and back.</summary>
public static class GroupedCards
{
    /// <summary><paramref name="sections"/> pairs a group's title, or null for no heading, with its cards: a column on a
    /// phone, and a grid under each heading on the desktop, where the first group's first card is the lit one.</summary>
    public static ScrollView Column(IReadOnlyList<(string? Group, IReadOnlyList<View> Cards)> sections)
    {
        var windows = DeviceInfo.Platform == DevicePlatform.WinUI;
        var scroll = new ScrollView();
        VerticalStackLayout column = new() { Spacing = windows ? 4 : 8, Padding = windows ? new Thickness(0, 6, 0, 18) : new Thickness(14, 10, 14, 24) };
        foreach (var (group, cards) in sections)
        {
            View body;
            if (windows)
                body = new CardGrid(cards.ToList(), column.Children.Count == 0 ? 0 : -1, scroll);
            else
            {
                var list = new VerticalStackLayout { Spacing = 10 };
                foreach (var card in cards) list.Add(card);
                body = list;
            }
            // A null group adds its cards with no heading, so they cannot be folded.
            if (group is not null)
                column.Add(Heading(group, cards.Count, body, windows));
            column.Add(body);
        }
        scroll.Content = column;
        return scroll;
    }

    static View Heading(string group, int count, View body, bool windows)
    {
        var arrow = new Label { Text = "▾", FontSize = 14, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center };
        var head = new HorizontalStackLayout
        {
            Spacing = 8,
            Padding = windows ? new Thickness(18, 10, 18, 0) : new Thickness(2, 8, 2, 2),
            Children =
            {
                arrow,
                new Label { Text = group, FontSize = windows ? 17 : 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center },
                new Border
                {
                    StrokeThickness = 0,
                    BackgroundColor = BestTheme.PrimaryLight,
                    Padding = new Thickness(7, 1),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
                    Content = new Label { Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 12, TextColor = BestTheme.TextMuted },
                    VerticalOptions = LayoutOptions.Center,
                },
            },
        };
        // Folding only hides the body; its cards and their selection stay as they were. The arrow
        // is updated to match the body's new visibility.
        head.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { body.IsVisible = !body.IsVisible; arrow.Text = body.IsVisible ? "▾" : "▸"; }) });
        ToolTipProperties.SetText(head, "Open or close " + group);
        return head;
    }
}
