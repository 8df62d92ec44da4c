#nullable enable
using Best.Mobile.Core.Model;

namespace Best.Mobile.Core.Controls;

/// <summary>
/// An inline date entry - a borderless Entry with a clear glyph and a calendar picker -
/// whose value is a <see cref="DateTime"/> rather than text. The user types a date, or a
/// number of days such as 1 for tomorrow, or picks one from the calendar; leaving it blank
/// means "no date" unless the box is required.
///
/// A required box never holds no date: it starts at today, and clearing it puts the
/// default date within <see cref="MinDate"/> and <see cref="MaxDate"/> back.
///
/// Invalid text is reported through <see cref="Invalid"/> for the caller to show. Typing and
/// the picker raise <see cref="DateChanged"/> when the value really changed; setting
/// <see cref="Date"/> does not, unless an unset value had to be replaced.
/// </summary>
public sealed class DateBox : ContentView
{
    private readonly Entry box;
    private readonly DatePicker picker;
    private readonly Label clear;
    private DateTime? date;
    /// <summary>
    /// Raised while Set itself writes the picker's Date, so the DateSelected handler can tell its
    /// own echo from a real pick and does not set the value twice.
    /// </summary>
    private bool setting;

    public event EventHandler? DateChanged;
    /// <summary>
    /// A null message means the text is valid again; Set always sends one, so a shown error clears
    /// whenever a value is applied.
    /// </summary>
    public event EventHandler<string?>? Invalid;

    /// <param name="required">A blank box does not become no-date. Clearing it selects the valid default.</param>
    public DateBox(bool required)
    {
        Required = required;
        box = Borderless.NoInnerBorder(new Entry
        {
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong,
            PlaceholderColor = BestTheme.Hint,
            Keyboard = Keyboard.Default,
        });

        // Selecting the whole text on focus lets typing replace the date.
        box.Focused += (_, _) =>
        {
            box.CursorPosition = 0;
            box.SelectionLength = box.Text?.Length ?? 0;
        };
        box.Unfocused += (_, _) => Read();
        box.Completed += (_, _) => Read();
        clear = new()
        {
            Text = "\uE711",
            FontFamily = RoundButton.IconFont, FontSize = 10, TextColor = BestTheme.TextMuted,
            VerticalOptions = LayoutOptions.Center, Padding = new(6, 0), IsVisible = false,
        };
        ToolTipProperties.SetText(clear, "Clear");

        // Clearing a required box puts its default date back.
        clear.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                Set(Required ? DateEntry.DefaultDate(MinDate, MaxDate, DateTime.Today) : null, true);
                box.Focus();
            }),
        });
        box.TextChanged += (_, _) => clear.IsVisible = !string.IsNullOrEmpty(box.Text);

        // Almost fully transparent rather than hidden, so the picker still takes the tap while the
        // calendar label drawn over it is what shows.
        picker = new()
        {
            Opacity = .011,
            WidthRequest = 30, HeightRequest = 30,
            Format = AppFormats.DatePattern,
            VerticalOptions = LayoutOptions.Center,
        };
        picker.DateSelected += (_, e) =>
        {
            // Ignores the DateSelected that Set's own write to picker.Date can cause, which would
            // otherwise report a change nobody made.
            if (!setting) Set(e.NewDate?.Date, raise: true);
        };
        var calendar = new Label
        {
            Text = "\uE787", FontFamily = RoundButton.IconFont, FontSize = 14, TextColor = BestTheme.Primary,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        var cover = new Grid { WidthRequest = 30, Children = { picker, calendar } };
        ToolTipProperties.SetText(cover, "Pick from the calendar");

        // A Focusable picker would take Tab focus and stop out of the
        // sequence without doing anything.
        TabStops.NoTabStop(picker);
        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        layout.Add(box, 0, 0);
        layout.Add(clear, 1, 0);
        layout.Add(cover, 2, 0);
        Content = layout;
        // Starts a required box at today without raising DateChanged, so nothing is reported
        // during construction.
        Set(required ? DateTime.Today : null, raise: false);
    }

    public bool Required { get; }
    public DateTime? RelativeTo { get; set; }
    public DateTime? MinDate { get; set; }
    public DateTime? MaxDate { get; set; }
    public Entry TextBox => box;

    public DateTime? Date
    {
        get => date;
        set => Set(value, raise: false);
    }

    void Set(DateTime? value, bool raise)
    {
        // An unset value becomes no date, or the default date for a
        // required box, and the change is always reported.
        if (DateEntry.IsUnset(value))
        {
            value = Required ? DateEntry.DefaultDate(MinDate, MaxDate, DateTime.Today) : null;
            raise = true;
        }

        // Compared before the time of day is dropped, so a value that differs only in its time
        // counts as changed even though the stored date does not.
        var changed = date != value;
        date = value?.Date;
        // Held only across the writes to the box and picker; if one of them throws, the flag stays
        // set and later picks are ignored.
        setting = true;
        box.Text = DateEntry.Show(date);
        ToolTipProperties.SetText(box, date is { } d ? DateEntry.ShowLong(d) : null);
        // The picker always needs a date, so a box with no date shows the default one without
        // storing it.
        picker.Date = date ?? DateEntry.DefaultDate(MinDate, MaxDate, DateTime.Today);
        setting = false;
        Invalid?.Invoke(this, null);
        if (changed && raise)
            DateChanged?.Invoke(this, EventArgs.Empty);
    }

    void Read()
    {
        var text = box.Text ?? string.Empty;
        // Leaving the box unedited would otherwise parse the shown text again and could raise a
        // change.
        if (text == DateEntry.Show(date)) return; // back onto what is there: nothing happened
        if (text.Trim().Length == 0 && !Required)
        {
            Set(null, raise: true);
            return;
        }
        if (text.Trim().Length == 0)
        {
            Set(DateEntry.DefaultDate(MinDate, MaxDate, DateTime.Today), raise: true);
            return;
        }

        // An unset reference date is treated as none, so relative input is counted from today.
        var relative = RelativeTo is { } r && DateEntry.IsUnset(r) is false ? (DateTime?)r : null;
        // A successful parse goes through Set, which reports the change and clears any earlier
        // error message.
        if (DateEntry.TryParse(text, relative, DateTime.Today, out var read)) Set(read, raise: true);
        else
        {
            // The accepted patterns come from the app's own date format,
            // not a second hard-coded guess that could disagree with it.
            var (order, _) = DateEntry.Layout(AppFormats.DatePattern);
            // The text stays as typed and the value is left unchanged; only the message is raised.
            Invalid?.Invoke(this, $"\"{text.Trim()}\" is not a date - type it as {string.Join("/", order).ToLowerInvariant()}, or 1 for tomorrow.");
        }
    }
}
