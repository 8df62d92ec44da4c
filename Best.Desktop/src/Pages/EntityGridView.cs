/*
 * Shows a paged desktop table of one entity's records, with a toolbar holding a debounced search
 * box, a pager, a page-size picker and a refresh button, above a header row and a CollectionView
 * whose cells come from the same column list. Loads go through LoadAsync, which fetches one page
 * from session.Data, pulls the page back if it ran past the end, rebuilds the rows and updates the
 * pager and empty label. Search, paging, page-size changes, refresh and sync-engine changes set
 * the page or search state first and then call it. Picks reach RowSelected, and a suppress flag
 * keeps changes the code makes itself from reaching it.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Best.Desktop.Pages;

/// <summary>
/// Desktop grid: a real table, not mobile cards.
/// </summary>
public sealed class EntityGridView : ContentView
{
    /// <summary>Cell padding each side.</summary>
    private const double CellPadding = 8;
    /// <summary>
    /// The picker lists these in order and maps its index back here, so index 0 must match the
    /// initial pageSize of 10.
    /// </summary>
    private static readonly int[] PageSizes = [10, 25, 50, 100];

    private readonly SessionService session;
    private readonly EntityDef def;
    private readonly CollectionView list;
    private readonly Entry searchBox;
    /// <summary>
    /// Bound as the list's ItemsSource; LoadAsync clears and refills it on every load.
    /// </summary>
    private readonly ObservableCollection<RowVm> rows = new();

    private readonly Label pageText;
    private readonly Entry pageBox;
    private readonly HorizontalStackLayout pager;
    private readonly Label empty;
    private readonly IReadOnlyList<GridColumn> columns;
    private readonly Grid table;

    /// <summary>Raised with the id of the row the user picked.</summary>
    public event Action<int>? RowSelected;

    public event Func<Task>? AddNewRequested;

    /// <summary>
    /// Record count from the last fetch; PageCount and the pager's visibility both derive from it.
    /// </summary>
    private int total;
    /// <summary>
    /// One-based page number, kept within 1..PageCount by GoToAsync and by the clamp in LoadAsync.
    /// </summary>
    private int page = 1;
    private int pageSize = 10;
    private string? search;

    /// <summary>
    /// Guard against overlapping loads: a call made while one is running returns at once and is not
    /// queued.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Token source of the latest pending search; each keystroke cancels the one before.
    /// </summary>
    private CancellationTokenSource? searchDelay;

    /// <summary>
    /// Scroll stops at the content's own size, below it grey shows through.
    /// The content is stretched when it's short of the viewport so the
    /// background is filled.
    /// </summary>
    public EntityGridView(SessionService session, EntityDef def)
    {
        this.session = session;
        this.def = def;
        // Computed once; the header and every row template are built from this same list, so their
        // column counts match.
        columns = GridColumns.For(def);

        searchBox = new Entry
        {
            Placeholder = "Search...",
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong,
            PlaceholderColor = BestTheme.Hint,
            VerticalOptions = LayoutOptions.Center,
        };
        searchBox.NoInnerBorder();
        // Every edit restarts the debounce, so only the text left standing after a pause is
        // searched.
        searchBox.TextChanged += (_, _) => DebounceSearch(searchBox.Text);

        var searchIcon = new Label
        {
            Text = "\uE721",
            FontFamily = RoundButton.IconFont,
            FontSize = 14,
            TextColor = BestTheme.Primary,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(8, 0, 2, 0),
        };
        searchIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => searchBox.Focus()) });

        var clearSearch = new Label
        {
            Text = "\uE711",
            FontFamily = RoundButton.IconFont,
            FontSize = 11,
            TextColor = BestTheme.TextMuted,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(6, 0),
            IsVisible = false,
        };
        ToolTipProperties.SetText(clearSearch, "Clear");
        clearSearch.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => searchBox.Text = string.Empty) });
        // The clear icon only shows while there is text; clearing sets Text to empty, which fires
        // TextChanged again and so also debounces a load with no search.
        searchBox.TextChanged += (_, _) => clearSearch.IsVisible = !string.IsNullOrEmpty(searchBox.Text);

        searchBox.HandlerChanged += (_, _) =>
        {
            // The native view exists only once a handler is attached; on platforms where it isn't
            // a WinUI element, no key hook is added.
            if (searchBox.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement native) return;
            // Esc clears the search, as in a browser.
            native.KeyDown += (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Escape && !string.IsNullOrEmpty(searchBox.Text))
                {
                    searchBox.Text = string.Empty;
                    // Marking it handled keeps Esc from travelling further; on an empty box Esc is
                    // left alone.
                    e.Handled = true;
                }
            };
        };

        var searchInner = new Grid();
        searchInner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchInner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchInner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchInner.Add(searchIcon, column: 0);
        searchInner.Add(searchBox, column: 1);
        searchInner.Add(clearSearch, column: 2);

        var searchEntry = new Border
        {
            WidthRequest = 260,
            HeightRequest = 34,
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
            BackgroundColor = Colors.White,
            Padding = new Thickness(0),
            VerticalOptions = LayoutOptions.Center,
            Content = searchInner,
        };
        ToolTipProperties.SetText(searchEntry, "Search (Ctrl+F)");

        // Both go through GoToAsync, which ignores targets outside 1..PageCount, so Previous on
        // page 1 does nothing.
        var prev = PagerButton("\uE76B", "Previous page", () => GoToAsync(page - 1));
        var next = PagerButton("\uE76C", "Next page", () => GoToAsync(page + 1));

        // Typing and pressing Enter jumps straight to that page.
        pageBox = new Entry
        {
            WidthRequest = 52,
            HorizontalTextAlignment = TextAlignment.Center,
            Keyboard = Keyboard.Numeric,
            BackgroundColor = Colors.White,
            TextColor = BestTheme.TextStrong,
            VerticalOptions = LayoutOptions.Center,
        };
        // A non-number or out-of-range entry changes nothing, and the box is then rewritten to the
        // current page; typing 9 with 4 pages snaps back to the page already shown.
        pageBox.Completed += async (_, _) =>
        {
            if (int.TryParse(pageBox.Text, out var target))
                await GoToAsync(target);
            pageBox.Text = page.ToString();
        };
        pageText = new Label
        {
            FontSize = 13,
            TextColor = BestTheme.TextMuted,
            VerticalOptions = LayoutOptions.Center,
        };

        pager = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
            Children = { prev, new Border
            {
                Stroke = BestTheme.CardBorder,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                BackgroundColor = Colors.White,
                HeightRequest = 32,
                VerticalOptions = LayoutOptions.Center,
                Content = pageBox,
            }, pageText, next },
        };

        var sizes = new Picker
        {
            WidthRequest = 72,
            VerticalOptions = LayoutOptions.Center,
            TextColor = BestTheme.TextStrong,
            BackgroundColor = Colors.White,
            ItemsSource = PageSizes.Select(s => s.ToString()).ToList(),
            SelectedIndex = 0,
        };
        ToolTipProperties.SetText(sizes, "Rows per page");
        sizes.SelectedIndexChanged += async (_, _) =>
        {
            // SelectedIndex is -1 when nothing is picked, which would index outside PageSizes.
            if (sizes.SelectedIndex < 0) return;
            pageSize = PageSizes[sizes.SelectedIndex];
            // A new page size starts over at page 1 because the old page number no longer points
            // at the same records.
            page = 1;
            await LoadAsync();
        };

        var refresh = PagerButton("\uE72C", "Refresh", async () =>
        {
            // Refresh keeps the current search but returns to the first page.
            page = 1;
            await LoadAsync();
        });

        var nav = new HorizontalStackLayout
        {
            Spacing = 14,
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(12, 6),
            Children =
            {
                searchEntry,
                pager,
                sizes,
                refresh,
            },
        };

        list = new CollectionView
        {
            ItemsSource = rows,
            ItemTemplate = new DataTemplate(BuildRow),
            SelectionMode = SelectionMode.Single,
        };
        list.SelectionChanged += (_, e) =>
        {
            // Fired while the list is still being filled, so hold until it's loaded.
            if (suppressSelection) return;
            // Only rows whose Id holds an int are reported; other selections are ignored.
            if (e.CurrentSelection.FirstOrDefault() is RowVm row && row.Id is int id)
                RowSelected?.Invoke(id);
        };

        empty = new Label
        {
            Text = "Nothing here yet.",
            TextColor = BestTheme.TextMuted,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 30, 0, 0),
            IsVisible = false,
        };

        // The starting size is a placeholder until the host's first SizeChanged sets it from the
        // real viewport.
        table = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            HeightRequest = 300,
            WidthRequest = 800,
        };
        table.Add(HeaderRow(), row: 0);
        table.Add(list, row: 1);
        // The empty label shares the body row with the list, drawn over it, and is only visible
        // when a load returns no rows.
        table.Add(empty, row: 1);

        // Horizontal only, so tables whose columns outgrow the window scroll sideways while the
        // body fills the height.
        var scroller = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Default,
            Content = table,
        };

        var stage = new Grid();
        stage.Children.Add(scroller);

        // Resizing the window re-sizes the block to fill it again until scrolling
        // takes over.
        var host = stage;
        host.SizeChanged += (_, _) =>
        {
            if (host.Width <= 0 || host.Height <= 0) return;
            var needWidth = GridColumns.TotalWidth(columns, CellPadding * 2);
            // Reserve the scrollbar only when columns actually exceed the viewport.
            const double ScrollBarAllowance = 18;
            // With columns needing 900 and a 700 by 600 host, the height becomes 582 and the width
            // 900; with a 1000 wide host, it becomes 600 tall and 1000 wide.
            var needHeight = Math.Max(0, host.Height - (needWidth > host.Width ? ScrollBarAllowance : 0));
            var width = Math.Max(needWidth, host.Width);
            // A one-unit tolerance stops small rounding differences from re-setting the size and
            // starting another layout pass.
            if (Math.Abs(table.WidthRequest - width) > 1) table.WidthRequest = width;
            if (Math.Abs(table.HeightRequest - needHeight) > 1) table.HeightRequest = needHeight;
        };

        // With no handler attached, the tap returns a completed task and does nothing.
        var add = new RoundButton("\uE710", $"New {def.Title.ToLowerInvariant()}",
                () => AddNewRequested?.Invoke() ?? Task.CompletedTask,
                true, 48)
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 22, 22),
        };

        // Table on top, grey panel filling the rest.
        var frame = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };
        frame.Add(nav, row: 0);
        frame.Add(host, row: 1);

        // FAB floats over the bottom-right corner of the table.
        frame.Add(add, row: 1);
        Content = frame;

        // Subscribing only while loaded means a view taken off screen stops reloading on sync
        // changes.
        Loaded += (_, _) => session.Engine.Changed += OnSyncChanged;
        Unloaded += (_, _) => session.Engine.Changed -= OnSyncChanged;
    }

    /// <summary>
    /// Reloads the current page with the current search, unlike Refresh, which resets to page 1.
    /// </summary>
    public Task ReloadAsync() => LoadAsync();

    public void ClearSelection()
    {
        // Setting the list's selection to null still fires SelectionChanged, which
        // would read as the user picking a new record.
        suppressSelection = true;
        list.SelectedItem = null;
        // The flag is lowered straight after, so picks the user makes later still reach
        // RowSelected.
        suppressSelection = false;
    }

    private void OnSyncChanged(object? sender, EventArgs e)
    {
        // Only the first page, the one the user's looking at, and the engine fires
        // off the main thread.
        if (page != 1) return;
        // Rows and labels are UI-bound, so the load has to run on the main thread.
        MainThread.BeginInvokeOnMainThread(async () => await LoadAsync());
    }

    /// <summary>
    /// Builds an icon label that behaves as a button: the glyph drawn in the icon font, a tooltip,
    /// and a tap that awaits the given action.
    /// </summary>
    private static Label PagerButton(string glyph, string tip, Func<Task> go)
    {
        var label = new Label
        {
            Text = glyph,
            FontFamily = RoundButton.IconFont,
            FontSize = 14,
            TextColor = BestTheme.Primary,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(6, 4),
        };
        ToolTipProperties.SetText(label, tip);
        label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await go()) });
        return label;
    }

    /// <summary>
    /// Gives the search box the keyboard, the title bar's magnifier calls this
    /// instead of reaching into the box which the title bar shouldn't know about.
    /// </summary>
    public void FocusSearch() => searchBox.Focus();

    /// <summary>
    /// Fixed columns take their width plus padding on both sides, so a width of 120 gives 136; flex
    /// columns share what is left as star units.
    /// </summary>
    private Grid Columns()
    {
        var grid = new Grid { ColumnSpacing = 0 };
        foreach (var column in columns)
            grid.ColumnDefinitions.Add(new ColumnDefinition(
                column.Flex ? new GridLength(1, GridUnitType.Star) : new GridLength(column.Width + CellPadding * 2)));
        return grid;
    }

    private View HeaderRow()
    {
        var grid = Columns();
        grid.BackgroundColor = HeaderBackground;
        for (var i = 0; i < columns.Count; i++)
        {
            // A flex column gets a minimum of its width plus padding so star sizing cannot squeeze
            // it below that; -1 leaves fixed columns without a minimum.
            var header = new Label
            {
                Text = columns[i].Header,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = BestTheme.TextStrong,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                Padding = new Thickness(CellPadding, 9),
                MinimumWidthRequest = columns[i].Flex ? columns[i].Width + CellPadding * 2 : -1,
                HorizontalTextAlignment = columns[i].AlignEnd ? TextAlignment.End : TextAlignment.Start,
            };
            // Columns are narrowed to fit, a wide header gets cut off without this.
            ToolTipProperties.SetText(header, columns[i].Header);
            grid.Add(header, column: i, row: 0);
        }
        // Thin border lines go above and below the header grid.
        return new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder },
                grid,
                new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder },
            },
        };
    }

    // The row carries its own columns, bound by index (RowVm.Cells) rather than by
    // name, so the Columns list stays the single source of truth and the header and
    // rows can never disagree.
    private View BuildRow()
    {
        // Built by the same Columns call as the header, so cell widths line up with the header
        // cells.
        var grid = Columns();
        for (var i = 0; i < columns.Count; i++)
        {
            // First column muted, the identifier is secondary and the rest are the
            // actual data.
            var label = new Label
            {
                FontSize = 13,
                TextColor = i == 0 ? BestTheme.TextMuted : BestTheme.TextStrong,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                Padding = new Thickness(CellPadding, 7),
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = columns[i].AlignEnd ? TextAlignment.End : TextAlignment.Start,
            };
            // Binds by position, so column 2 reads Cells[2]; the tooltip binds the same value so
            // truncated text can still be read in full.
            label.SetBinding(Label.TextProperty, $"{nameof(RowVm.Cells)}[{i}]");
            label.SetBinding(ToolTipProperties.TextProperty, $"{nameof(RowVm.Cells)}[{i}]");
            grid.Add(label, column: i, row: 0);
        }

        // Selected reads as a filled cell.
        var container = new VerticalStackLayout { Spacing = 0 };
        // The CollectionView switches the item's root between these CommonStates names when it is
        // selected or not, which is what paints the selected fill.
        VisualStateManager.SetVisualStateGroups(container, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState { Name = "Selected", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = BestTheme.PrimaryLight } } },
                },
            },
        });

        var badge = new Label
        {
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(CellPadding, 0, CellPadding, 6),
        };
        badge.SetBinding(Label.TextProperty, nameof(RowVm.Badge));
        badge.SetBinding(Label.TextColorProperty, nameof(RowVm.BadgeColor));
        // The badge line is hidden when the row has no badge, so the row keeps its plain height.
        badge.SetBinding(VisualElement.IsVisibleProperty, nameof(RowVm.HasBadge));

        container.Add(grid);
        container.Add(badge);
        container.Add(new BoxView { HeightRequest = 1, Color = BestTheme.CardBorder });
        return container;
    }

    /// <summary>
    /// Waits 400 ms after the last edit before loading. Typing three letters quickly makes three
    /// calls; the first two are cancelled during their delay, and only the third sets the search
    /// and loads.
    /// </summary>
    private void DebounceSearch(string text)
    {
        searchDelay?.Cancel();
        var cts = searchDelay = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(400, cts.Token);
                // Whitespace-only text clears the search, and the remaining text is trimmed; a new
                // search always starts from page 1.
                search = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                page = 1;
                // The delay runs on a pool thread, so the load is sent back to the main thread.
                await MainThread.InvokeOnMainThreadAsync(LoadAsync);
            }
            catch (TaskCanceledException) { }
        });
    }

    private Task GoToAsync(int target)
    {
        var pages = PageCount;
        // Out-of-range targets and the page already shown return without loading anything.
        if (target < 1 || target > pages || target == page)
            return Task.CompletedTask;
        page = target;
        return LoadAsync();
    }

    /// <summary>
    /// Rounds up, and is never below 1: 23 records at 10 a page gives 3 pages, and 0 records still
    /// gives 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));

    /// <summary>
    /// Raised while the list is changed by code, so SelectionChanged events from those changes do
    /// not reach RowSelected.
    /// </summary>
    private bool suppressSelection;

    private async Task LoadAsync()
    {
        if (loading) return;
        loading = true;
        try
        {

        // The total comes from this first fetch, even if the page is clamped and refetched below.
        var (items, count) = await session.Data.ListAsync(def.Key, page, pageSize, search);
        total = count;

        // A delete, or a smaller page size, can leave the current page past the new
        // end. Asking for it anyway drew the header over an empty body with the pager
        // jumping back to page one a moment later. Clamp, and refetch at the target
        // only when it really moved.
        if (page > PageCount)
        {
            // With 21 records, 10 per page, on page 3, a delete leaves 20; PageCount drops to 2,
            // so page 2 is fetched instead.
            page = PageCount;
            (items, _) = await session.Data.ListAsync(def.Key, page, pageSize, search);
        }

        // Clearing and refilling the rows can raise SelectionChanged, so the suppress flag is
        // raised around it.
        suppressSelection = true;
        rows.Clear();
        foreach (var item in items)
            rows.Add(new RowVm(item, def.RowTitle(item), def.RowSubtitle(item), def.RowTrailing?.Invoke(item) ?? string.Empty)
            {
                Cells = columns.Select(c => c.Value(item)).ToList(),
            });
        suppressSelection = false;

        empty.IsVisible = rows.Count == 0;
        // The pager only shows when records overflow one page: 10 records at 10 a page hides it,
        // and 11 shows it.
        pager.IsVisible = total > pageSize;
        pageBox.Text = page.ToString();
        pageText.Text = $"of {PageCount}";
        }
        finally
        {
            // Reset in finally so a failed fetch does not leave every later load blocked.
            loading = false;
        }
    }

    // bg.neutral.low.base, F8F9FA.
    private static readonly Color HeaderBackground = Color.FromArgb("#F8F9FA");
}
