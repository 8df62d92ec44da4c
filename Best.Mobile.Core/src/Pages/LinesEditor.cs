/*
 * Edits a work order's quotation lines. Load fills an in-memory list from a JSON array, Rebuild
 * redraws one card per line from that list, and ToJson writes the list back numbered by position.
 * Each card's entry handlers write straight into their Line and refresh that line's amount and the
 * total without rebuilding, so typing keeps focus. Adding, removing or moving a line changes the
 * list and rebuilds every card. Watch reads form values through a callback to decide whether the
 * GST column shows, and LinesChanged fires after each rebuild and each quantity, rate or GST edit.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Best.ApiClient;
using Best.Mobile.Core.Model;

namespace Best.Mobile.Core.Pages;

// The quotation lines of a work order: a description, measurement, unit and rate per line, with section
// headings between them and, where the work order uses several GST rates, a GST percentage per line.
public sealed class LinesEditor : ContentView, ILinesEditor
{
    // Whether the lines show a GST column: only when GST is included and several rates apply. The common
    // percentage is the IGST one for an inter-state work order, otherwise CGST plus SGST.
    private bool showGst;
    /// <summary>
    /// Used only to prefill the GST of new lines and of lines at zero while the column shows; it
    /// stays at this value until Watch runs.
    /// </summary>
    private decimal commonGst = 18;

    public void Watch(Func<string, JsonNode?> value)
    {
        // Both flags must be true; a missing value, null or anything that is not a JSON boolean
        // counts as false.
        var show = IsTrue(value("includesGst")) && IsTrue(value("severalRates"));
        // For example, interState true with igstPercent 18 gives 18; otherwise cgstPercent 9 and
        // sgstPercent 9 also give 18. A missing percentage counts as zero, so the common rate can
        // be zero.
        commonGst = IsTrue(value("interState")) ? ToNumber(value("igstPercent"))
            : ToNumber(value("cgstPercent")) + ToNumber(value("sgstPercent"));

        // When only the rates change, nothing is rebuilt and existing lines keep their
        // percentages; only lines added afterwards take the new common rate.
        if (show == showGst) return;
        showGst = show;

        // Lines without a GST percentage of their own take the common one when the column appears.
        if (show)
            foreach (var l in lines.Where(l => !l.IsHeading && l.GstPercent == 0)) l.GstPercent = commonGst;

        // Whether a card has a GST box is decided when it is built, so every card must be rebuilt
        // when the column appears or disappears.
        Rebuild();
    }

    /// <summary>
    /// Cards' handlers hold a reference to the same Line object they were built from, so edits made
    /// through them change the list directly.
    /// </summary>
    private sealed class Line
    {
        public bool IsHeading { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public string? Unit { get; set; }
        public decimal Rate { get; set; }
        public decimal GstPercent { get; set; }
        // Excludes GST; zero for a heading.
        public decimal Amount => IsHeading ? 0 : Math.Round(Quantity * Rate, 2);
    }

    /// <summary>
    /// The order of this list is both the display order and the saved order; cards refer to lines
    /// by their index in it.
    /// </summary>
    private readonly List<Line> lines = [];
    private readonly VerticalStackLayout host;
    private readonly Label total;
    private readonly Label error;

    public event Action? LinesChanged;

    public LinesEditor(string title)
    {
        host = new VerticalStackLayout { Spacing = 8 };
        total = new Label
        {
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End,
            TextColor = BestTheme.Primary
        };
        error = new Label { TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false };

        // A new line starts with the common GST rate only while the column shows, and at zero
        // otherwise.
        var add = Outlined("Add line", () => { lines.Add(new Line { GstPercent = showGst ? commonGst : 0 }); Rebuild(); });
        var heading = Outlined("Add section heading", () => { lines.Add(new Line { IsHeading = true }); Rebuild(); });

        Content = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label
                {
                    Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold,
                    TextColor = BestTheme.TextStrong, Margin = new Thickness(0, 8, 0, 0)
                },
                host,
                error,
                new HorizontalStackLayout { Spacing = 8, Children = { add, heading } },
                total
            }
        };
        // Draws the empty editor: no cards and no total text until lines are added or loaded.
        Rebuild();
    }

    private static Button Outlined(string text, Action tap) => new()
    {
        Text = text,
        TextColor = BestTheme.Primary,
        BackgroundColor = Colors.Transparent,
        BorderColor = BestTheme.Primary,
        BorderWidth = 1,
        CornerRadius = 4,
        Command = new Command(() => tap())
    };

    // A small text button without a border.
    private static Button Flat(string text, Action tap, bool enabled = true, Color? color = null) => new()
    {
        Text = text,
        TextColor = color ?? BestTheme.Primary,
        BackgroundColor = Colors.Transparent,
        IsEnabled = enabled,
        Padding = new Thickness(8, 0),
        Command = new Command(() => tap())
    };

    // Shows a message under the lines; an empty one hides it.
    public void SetError(string? message)
    {
        error.Text = message ?? string.Empty;
        error.IsVisible = !string.IsNullOrEmpty(message);
    }

    // The lines of a work order being edited. Amounts are not read; they are worked out from quantity and rate.
    public void Load(JsonArray? array)
    {
        lines.Clear();
        // A null array is treated as empty, and entries that are not JSON objects are skipped.
        foreach (var node in array ?? new JsonArray())
        {
            if (node is not JsonObject obj) continue;
            lines.Add(new Line
            {
                IsHeading = Values.Bool(obj, "isSectionHeader"),
                Description = Values.Text(obj, "description"),
                Quantity = Values.Number(obj, "quantity"),
                Unit = Values.Text(obj, "unit"),
                Rate = Values.Number(obj, "rate"),
                GstPercent = Values.Number(obj, "gstPercent")
            });
        }
        Rebuild();
    }

    // The lines to save, numbered in their order; headings carry no figures.
    public JsonArray ToJson()
    {
        var array = new JsonArray();
        // Headings take a sort order too, so a heading followed by two lines is saved as 1, 2 and
        // 3.
        var order = 1;
        foreach (var line in lines)
            array.Add(new JsonObject
            {
                ["sortOrder"] = order++,
                ["isSectionHeader"] = line.IsHeading,
                ["description"] = line.Description,
                ["quantity"] = line.IsHeading ? 0 : line.Quantity,
                ["unit"] = line.IsHeading || string.IsNullOrWhiteSpace(line.Unit) ? null : line.Unit,
                ["rate"] = line.IsHeading ? 0 : line.Rate,
                // Without a GST column no line carries a percentage of its own.
                ["gstPercent"] = line.IsHeading || !showGst ? 0 : line.GstPercent
            });
        return array;
    }

    private void Rebuild()
    {
        host.Children.Clear();
        // Line numbers skip headings.
        var number = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!line.IsHeading) number++;
            host.Children.Add(BuildCard(line, i, line.IsHeading ? 0 : number));
        }
        // Each line's amount is rounded to two places before summing; an empty list shows no total
        // at all.
        total.Text = lines.Count == 0 ? string.Empty : "Lines total: " + Values.Money(lines.Sum(l => l.Amount));
        LinesChanged?.Invoke();
    }

    private static Entry Box(string? text, string placeholder, Keyboard? keyboard = null) => new()
    {
        Text = text,
        Placeholder = placeholder,
        Keyboard = keyboard ?? Keyboard.Default
    };

    // Text that is not a number counts as zero.
    private static decimal ParseNumber(string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Zero shows as an empty box so the placeholder appears; other values drop trailing zeros, so
    /// 2.50 shows as 2.5.
    /// </summary>
    private static string Show(decimal value) => value == 0 ? string.Empty : value.ToString("0.##", CultureInfo.InvariantCulture);

    private View BuildCard(Line line, int index, int number)
    {
        var description = Box(line.Description, line.IsHeading ? "Section heading" : "Description of work");
        description.TextChanged += (_, _) => line.Description = description.Text ?? string.Empty;
        var amount = new Label
        {
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Text = Values.Money(line.Amount)
        };

        // Updates the line's amount and the total on each keystroke.
        void Recount()
        {
            // Called from the entry handlers instead of Rebuild, so the entry being typed in is
            // not replaced.
            amount.Text = Values.Money(line.Amount);
            // The total is summed again over every line, not adjusted by this line's change.
            total.Text = "Lines total: " + Values.Money(lines.Sum(l => l.Amount));
            LinesChanged?.Invoke();
        }

        var body = new VerticalStackLayout { Spacing = 6 };
        body.Add(new Label
        {
            Text = line.IsHeading ? "Heading" : "Line " + number,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = BestTheme.TextMuted
        });
        body.Add(description);

        if (!line.IsHeading)
        {
            var quantity = Box(Show(line.Quantity), "Measurement", Keyboard.Numeric);
            var rate = Box(Show(line.Rate), "Rate", Keyboard.Numeric);
            var unit = Box(line.Unit, "Unit (sq. ft.)");
            // Text that does not parse, such as a half-typed value or letters, sets the figure to
            // zero until it parses.
            quantity.TextChanged += (_, _) => { line.Quantity = ParseNumber(quantity.Text); Recount(); };
            rate.TextChanged += (_, _) => { line.Rate = ParseNumber(rate.Text); Recount(); };
            unit.TextChanged += (_, _) => line.Unit = unit.Text;

            // Measurement, unit and rate on one row; GST beside them when it applies.
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 8
            };
            grid.Add(quantity, 0, 0);
            grid.Add(unit, 1, 0);
            grid.Add(rate, 2, 0);
            if (showGst)
            {
                var gst = Box(Show(line.GstPercent), "GST %", Keyboard.Numeric);
                // Values are held between 0 and 100, so 150 becomes 100. The amount and total
                // exclude GST, so only LinesChanged is raised.
                gst.TextChanged += (_, _) => { line.GstPercent = Math.Clamp(ParseNumber(gst.Text), 0, 100); LinesChanged?.Invoke(); };
                // The GST box gets a fixed 110-unit column, while the other three share the
                // remaining width equally.
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
                grid.Add(gst, 3, 0);
            }
            body.Add(grid);
        }

        var actions = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)
            }
        };
        // Up is disabled on the first card and down on the last; Move also ignores moves past
        // either end.
        actions.Add(Flat("↑", () => Move(index, -1), index > 0), 0, 0);
        actions.Add(Flat("↓", () => Move(index, 1), index < lines.Count - 1), 1, 0);
        // The captured index stays valid because every change to the list's length or order
        // rebuilds all cards with fresh indexes.
        actions.Add(Flat("Remove", () => { lines.RemoveAt(index); Rebuild(); }, true, BestTheme.Danger), 2, 0);
        if (!line.IsHeading) actions.Add(amount, 3, 0);
        body.Add(actions);

        return new Border { Style = BestTheme.CardStyle, Padding = new Thickness(12, 8), Content = body };
    }

    private void Move(int index, int by)
    {
        var to = index + by;
        // A move past either end of the list is ignored without rebuilding.
        if (to < 0 || to >= lines.Count) return;
        (lines[index], lines[to]) = (lines[to], lines[index]);
        Rebuild();
    }

    /// <summary>
    /// Only a JSON boolean true counts; a string, a number or null gives false.
    /// </summary>
    internal static bool IsTrue(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Anything that cannot be read as a decimal, including null or a missing value, counts as
    /// zero.
    /// </summary>
    internal static decimal ToNumber(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : 0m;
}
