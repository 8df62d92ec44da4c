using Microsoft.Maui.Controls;
using MicrosoftUi = Microsoft.UI.Xaml.Controls;
using MicrosoftUiXaml = Microsoft.UI.Xaml;
using System.Linq;
using Best.Mobile.Core.Pages;

namespace Best.Mobile.Core.Controls;

/// <summary>A searchable drop down built from framework pieces - an Entry plus a rows panel
/// lifted above the page. The keys come through a hook on the native text box: down arrow
/// opens the rows and walks them; up arrow walks back; Enter commits the highlighted row;
/// Escape closes. At most 60 rows are shown - refine the search to narrow them.</summary>
public sealed class TypeaheadComboBox : ContentView
{
    private const int MaxShown = 60, RowsVisible = 8;
    private const double RowHeight = 30;
    public Func<object, View?>? RowAccessory { get; set; }
    /// <summary>Lets a caller claim a single digit key pressed while the box is empty;
    /// returning true swallows the key.</summary>
    public Func<int, bool>? DigitWhileEmpty { get; set; }
    public event EventHandler? SelectionChanged;

    private readonly Entry box;
    private readonly Label arrow;
    private readonly Border dropdown;
    private readonly VerticalStackLayout rowsPanel;
    private readonly ScrollView rowsScroller;
    private readonly List<Option> shown = new();
    private readonly List<Label> rowLabels = new();
    private IReadOnlyList<object> items = Array.Empty<object>();
    private object? selected;
    private bool settingText;
    private int highlighted;

    public TypeaheadComboBox()
    {
        box = new Entry { FontSize = 13, TextColor = BestTheme.TextStrong };
        // settingText stops programmatic text changes from filtering; the focus check ignores
        // changes made while the box is not being typed in.
        box.TextChanged += (_, _) => { if (!settingText && box.IsFocused) { Filter(box.Text); Open(); } };
        box.Focused += (_, _) =>
        {
            // Tab arrived: select the text so typing replaces it.
            SelectAllText();
        };
        // Tab (or a tap elsewhere) closes the rows - deferred, so a tap on a row still lands first.
        box.Unfocused += (_, _) => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(180), CloseAndRestore);
        // Enter commits the highlighted row.
        box.Completed += (_, _) => PickHighlighted();
        // Arrow keys (via a hook on the native text box) walk the filtered rows.
        HookArrowKeys();
        arrow = new Label { Text = "▾", FontSize = 16, TextColor = BestTheme.Primary, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, WidthRequest = 28 };
        Label clear = new Label { Text = "✕", FontSize = 12, TextColor = BestTheme.TextMuted, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, WidthRequest = 24, IsVisible = false };
        clear.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { Choose(null, true); box.Focus(); }) });
        box.TextChanged += (_, _) => clear.IsVisible = !string.IsNullOrEmpty(box.Text);
        arrow.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                // One tap opens the rows, the next closes them.
                if (dropdown.IsVisible) CloseAndRestore();
                else { Filter(null); Open(); box.Focus(); }
            }),
        });

        Grid closedRow = new Grid();
        closedRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        closedRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        closedRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        closedRow.Add(box, 0, 0);
        closedRow.Add(clear, 1, 0);
        closedRow.Add(arrow, 2, 0);

        // The rows panel is hosted above the page rather than inside this control, so
        // opening it does not grow the control's own grid cell.
        rowsPanel = new VerticalStackLayout { Spacing = 0 };
        rowsScroller = new ScrollView
        {
            Content = rowsPanel, HeightRequest = RowHeight * RowsVisible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
        };
        dropdown = new Border { BackgroundColor = BestTheme.CardBackground, StrokeThickness = 1, Stroke = BestTheme.NoLine, IsVisible = false, ZIndex = 1, Content = rowsScroller };
        HostedDropdown.Attach(this, dropdown);

        Border closed = new Border { StrokeThickness = 1, Stroke = BestTheme.NoLine, Content = closedRow };
        Content = closed;
    }

    /// <summary>Rebuilds the rows for the text currently in the box.</summary>
    public void RefreshRows() => Filter(box.Text);

    public System.Func<object, string> DisplayText { get; set; } = item => item?.ToString() ?? string.Empty;

    public string Placeholder { get => box.Placeholder; set => box.Placeholder = value; }

    /// <summary>The text box itself - callers wire key handling and lookups onto it (Enter
    /// commit, the lookup button beside the field).</summary>
    public Entry TextBox => box;

    /// <summary>Selects the whole text so typing replaces it.</summary>
    private void SelectAllText() { box.CursorPosition = 0; box.SelectionLength = box.Text?.Length ?? 0; }

    public IReadOnlyList<object> Items
    {
        get => items;
        set
        {
            items = value ?? Array.Empty<object>();
            ShowSelectedText();
        }
    }
    public object? SelectedItem { get => selected; set => Choose(value, raise: true); }

    private void Choose(object? item, bool raise)
    {
        // Equals compares through the item's own equality, so an equal item set again raises no
        // event.
        bool changed = !Equals(selected, item);
        selected = item;
        ShowSelectedText();
        if (changed && raise) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowSelectedText()
    {
        // This flag must be set around the assignment, or the TextChanged handler would filter and
        // reopen the rows.
        settingText = true;
        box.Text = selected is null ? string.Empty : DisplayText(selected);
        settingText = false;
    }

    private void Filter(string? typed)
    {
        // Space-separated words match in any order.
        string[] words = (typed ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? chosenText = selected is null ? null : DisplayText(selected);
        // After a choice, the box holds the chosen text; filtering on it would show only that row,
        // so all items are shown instead.
        if (words.Length > 0 && string.Equals(typed?.Trim(), chosenText, StringComparison.Ordinal))
            words = Array.Empty<string>();          // re-opened on the chosen text: show everything, not a one-row match
        shown.Clear();
        foreach (object item in items)
        {
            string text = DisplayText(item);
            // An empty word list matches every item, since All on an empty list is true.
            if (words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                shown.Add(new Option(item, text));
                // Rows beyond 60 matches are never shown; a more specific search is needed to
                // reach them.
                if (shown.Count == MaxShown) break;          // bounded for big catalogues
            }
        }
        // Rows are built once per search; the labels are kept so the highlight can move
        // without rebuilding them.
        rowsPanel.Clear();
        rowLabels.Clear();
        foreach (Option option in shown)
        {
            Label row = new Label { Text = option.Text, FontSize = 13, TextColor = BestTheme.TextStrong, Padding = new Thickness(10, 0), HeightRequest = RowHeight, VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation };
            object chosen = option.Item;
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { Choose(chosen, true); Close(); }) });
            rowLabels.Add(row);
            View? accessory = RowAccessory?.Invoke(option.Item);
            if (accessory is not null)
            {
                Grid rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                rowGrid.Add(row, 0, 0);
                accessory.VerticalOptions = LayoutOptions.Center;
                rowGrid.Add(accessory, 1, 0);
                rowsPanel.Add(rowGrid);
            }
            else rowsPanel.Add(row);
        }
        if (shown.Count == 0) rowsPanel.Add(new Label { Text = "No match", FontSize = 13, TextColor = BestTheme.TextMuted, Padding = new Thickness(10, 0), HeightRequest = RowHeight, VerticalTextAlignment = TextAlignment.Center });
        // Height is sized to the row count, between 1 and 8 rows; with no matches it still leaves
        // room for the "No match" row.
        rowsScroller.HeightRequest = RowHeight * Math.Clamp(shown.Count, 1, RowsVisible);
        // The highlight starts back at the top row for every new search.
        highlighted = -1;
        Highlight(shown.Count > 0 ? 0 : -1);
    }

    private void Highlight(int index)
    {
        if (highlighted >= 0 && highlighted < rowLabels.Count) rowLabels[highlighted].BackgroundColor = Colors.Transparent;
        // The highlight is clamped, so walking past either end stays on the first or last row.
        highlighted = shown.Count == 0 ? -1 : Math.Clamp(index, 0, shown.Count - 1);
        if (highlighted >= 0 && highlighted < rowLabels.Count)
        {
            // The highlight row follows the keys - without scrolling it walks off
            // the visible rows and Enter picks one the operator never saw.
            rowLabels[highlighted].BackgroundColor = BestTheme.PrimaryLight;
            // This scrolls just far enough to keep the highlight on the bottom visible row.
            // Example: highlighted 10 with 8 rows visible gives (10 - 8 + 1) * 30 = 90.
            rowsScroller.ScrollToAsync(0, Math.Max(0, (highlighted - RowsVisible + 1) * RowHeight), false);
        }
    }

    /// <summary>Commits what was typed: picks the highlighted row while the rows are open,
    /// otherwise shows the chosen value's text again.</summary>
    public void CommitTyped() => PickHighlighted();

    private void PickHighlighted()
    {
        // A highlight only counts while the rows are open; once they are closed, Enter restores
        // the chosen text.
        if (dropdown.IsVisible && highlighted >= 0 && highlighted < shown.Count) Choose(shown[highlighted].Item, true);
        else ShowSelectedText();         // typed text matched no row: show what is chosen
        Close();
    }

    /// <summary>
    /// The rows open when there are matches, or when text was typed, so "No match" can show.
    /// </summary>
    private void Open() => dropdown.IsVisible = shown.Count > 0 || !string.IsNullOrEmpty(box.Text);
    private void Close() => dropdown.IsVisible = false;

    /// <summary>Closes the rows and shows the chosen value's text again. It can run from a
    /// deferred focus event after the control was torn down - then it does nothing.</summary>
    private void CloseAndRestore()
    {
        // After the control is torn down the delayed callback does nothing, so it never touches a
        // detached view.
        if (Handler is null || box.Handler is null) return;
        // Refocused with the rows open: the operator is still typing.
        if (box.IsFocused && dropdown.IsVisible) return;
        Close();
        ShowSelectedText();
    }

    private void HookArrowKeys()
    {
        // The hooks are added once per handler change, each time onto the new native view.
        box.HandlerChanged += (_, _) =>
        {
            if (box.Handler?.PlatformView is not MicrosoftUiXaml.UIElement native) return;
            // Preview, so a claimed digit never reaches the native text box: with the box
            // empty, a caller may take a digit key for itself.
            native.PreviewKeyDown += (_, e) =>
            {
                // The key is turned into digit 1-9 from either the number row (49-57) or the
                // numeric keypad (97-105). Zero and other keys give 0 and are never offered to the
                // caller.
                int digit = (int)e.Key;
                int number = digit switch
                {
                    >= 49 and <= 57 => digit - 48,
                    >= 97 and <= 105 => digit - 96,
                    _ => 0
                };
                if (number 
                    > 0 && string.IsNullOrEmpty(box.Text) && (DigitWhileEmpty?.Invoke(number) ?? false))
                    e.Handled = true;
            };
            // Registered for handled events too: the native text box marks the arrow/Esc
            // keys handled itself, so a plain listener never sees them.
            native.AddHandler(MicrosoftUiXaml.UIElement.KeyDownEvent, new MicrosoftUiXaml.Input.KeyEventHandler((_, keyArgs) =>
            {
                if (keyArgs.Key == Windows.System.VirtualKey.Down)
                {
                    // The first Down press opens the full list unfiltered; later presses move the
                    // highlight.
                    if (!dropdown.IsVisible) { Filter(null); Open(); } else Highlight(highlighted + 1);
                    keyArgs.Handled = true;
                }
                else if (keyArgs.Key == Windows.System.VirtualKey.Up)
                {
                    if (dropdown.IsVisible) { Highlight(highlighted - 1); keyArgs.Handled = true; }
                }
                else if (keyArgs.Key == Windows.System.VirtualKey.Escape && dropdown.IsVisible)
                {
                    // Escape is only claimed while the rows are open, so with the rows closed it
                    // passes on to the page.
                    Close(); ShowSelectedText(); keyArgs.Handled = true;
                }
            }), true);
        };
    }

    private sealed class Option
    {
        public Option(object item, string text) { Item = item; Text = text; }
        public object Item { get; }
        public string Text { get; }
    }
}
