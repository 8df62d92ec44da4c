/*
 * Builds a collapsible profit and loss card for the project open in the form, from two API reads.
 * The constructor assembles a header (toggle arrow, title, loss badge) and a hidden body. It then
 * subscribes to the form's field changes and the stages panel's saves, and each of these runs
 * LoadAsync. LoadAsync fetches the profit and stages JSON for the form's record and hands both to
 * Show. Show rewrites the title and badge, then rebuilds the body from scratch: money tiles from
 * Tile, then, if stages exist, a per-stage table of Line rows.
 */
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls.Shapes;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Desktop.Pages.Panels;

// Profit and loss for a project - money in (the latest proposal, the invoices
// and what came back) against money out (expenses and purchase bills) - on
// the project's detail page. A project that makes a visible loss says so: the
// header carries a Loss badge whether the page is expanded or not, because a
// loss is not something to have to go looking for.
public sealed class ProjectProfitPanel : ContentView
{
    readonly SessionService session;
    readonly EntityForm form;
    readonly Label title;
    /// <summary>
    /// Held as a field so Show can toggle it. It sits in the header, not the body, so it stays
    /// visible while the body is collapsed.
    /// </summary>
    readonly Border lossBadge;
    /// <summary>
    /// Shown and hidden by the header tap, and emptied and refilled by Show on each load.
    /// </summary>
    readonly VerticalStackLayout body;

    public ProjectProfitPanel(SessionService session, EntityForm form, ProjectStagesPanel stages)
    {
        this.session = session;
        this.form = form;

        title = new Label { Text = "Profit and Loss", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center };
        lossBadge = new Border
        {
            IsVisible = false,
            BackgroundColor = BestTheme.Danger,
            StrokeThickness = 0,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 9 },
            Content = new Label { Text = "Loss", FontSize = 11, TextColor = Colors.White, Padding = new Thickness(7, 1) }
        };
        body = new VerticalStackLayout { Spacing = 10, IsVisible = false };

        var arrow = new Label { Text = "\uE76C", FontFamily = RoundButton.IconFont, FontSize = 11, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center };

        var header = new HorizontalStackLayout { Spacing = 8, Children = { arrow, title, lossBadge } };
        header.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                // Only visibility flips, so the built tiles and table survive collapsing, and the
                // arrow glyph swaps to match the new state.
                body.IsVisible = !body.IsVisible;
                arrow.Text = body.IsVisible ? "\uE70D" : "\uE76C";
            })
        });

        Content = new Border
        {
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(10, 8),
            Content = new VerticalStackLayout { Spacing = 6, Children = { header, body } }
        };
        // The constructor issues no load itself, so the panel first appears only after a field
        // change or a stage save leads to a successful LoadAsync.
        IsVisible = false;

        // Every field change reloads, whatever its name, so each edit costs two requests.
        form.FieldChanged += async name => await LoadAsync();

        stages.Saved += async () => await LoadAsync();
    }

    async Task LoadAsync()
    {
        if (form.RecordId is not int id)
        {
            IsVisible = false;
            return; // a new project - nothing has spent yet
        }

        try
        {
            // A reply that is not a JSON object becomes an empty object, so Show never reads from
            // null.
            var p = await session.Api.GetJsonAsync($"api/v1/projects/{id}/profit") as JsonObject ?? new JsonObject();
            var s = await session.Api.GetJsonAsync($"api/v1/projects/{id}/stages") as JsonObject ?? new JsonObject();
            Show(p, s);
        }
        catch (ApiException)
        {
            // Only ApiException is caught here; any other exception is not handled by this method.
            IsVisible = false; // no numbers, nothing to show
        }
    }

    void Show(JsonObject p, JsonObject s)
    {
        IsVisible = true;
        // This shorthand reads only the profit object; stage rows call Values.Number on their own
        // objects.
        decimal N(string name) => Values.Number(p, name);

        var profit = N("profit");
        // The margin shows one decimal place, so 12.345 displays as 12.3.
        title.Text = $"Profit and Loss - profit {Values.Money(profit)}, margin {N("marginPercent"):0.0}%";
        lossBadge.IsVisible = profit < 0;

        // True only for a JSON boolean true; a missing, null or non-boolean value gives false. In
        // the note below, a zero quote wins over either confirmation text.
        var confirmed = p["quotedConfirmed"] is JsonValue jv && jv.TryGetValue(out bool b) && b;

        // Clearing first stops repeated loads from stacking duplicate tiles and tables.
        body.Clear();
        var tiles = new List<View>
        {
            Tile("Contract value", Values.Money(N("quoted")),
                note: N("quoted") == 0 ? "no proposal yet" : confirmed ? "confirmed proposal" : "latest proposal - not confirmed"),
            Tile("Invoiced", Values.Money(N("invoiced"))),
            Tile("Received", Values.Money(N("received"))),
            Tile("Outstanding", Values.Money(N("outstanding")), note: "invoiced - received"),
            Tile("Expenses", Values.Money(N("expenses"))),
            Tile("Purchase bills", Values.Money(N("purchaseBills"))),
            Tile("Total cost", Values.Money(N("totalCost")), note: "expenses + bills"),
            Tile("Profit", Values.Money(profit), note: "invoiced - cost", danger: profit < 0),
            Tile("Margin", $"{N("marginPercent"):0.0}%", note: "profit / invoiced", danger: profit < 0),
            Tile("Cash position", Values.Money(N("cashPosition")), note: "received - cost", danger: N("cashPosition") < 0)
        };
        body.Add(new CardGrid(tiles));

        // Missing or non-array stages count as none, and non-object entries are dropped by OfType.
        var stagesArr = s["stages"] as JsonArray ?? new JsonArray();
        var stages = stagesArr.OfType<JsonObject>().ToList();
        if (stages.Count == 0)
            return; // no stages: the tiles above are the whole picture

        var table = new VerticalStackLayout { Spacing = 2 };
        // Seven header cells match the seven column widths in Line, so the header lines up with
        // each data row.
        table.Add(Line(["Stage", "Allocated", "Expenses", "Purchase bills", "Spent", "Remaining", "Used %"], header: true));
        foreach (var st in stages)
        {
            var allocated = Values.Number(st, "allocated");
            var spent = Values.Number(st, "spent");
            // The over-budget flag comes from the server rather than from comparing spent with
            // allocated. It both tags the name and colours the whole row.
            var over = st["overBudget"] is JsonValue jv2 && jv2.TryGetValue(out bool o) && o;
            // Used % is spent over allocated, rounded to a whole number: 450 of 600 shows 75%. An
            // allocation of zero or less shows a dash instead of dividing.
            table.Add(Line(
                [
                    Values.Text(st, "name") + (over ? "  (over budget)" : string.Empty),
                    Values.Money(allocated),
                    Values.Money(Values.Number(st, "expenses")),
                    Values.Money(Values.Number(st, "bills")),
                    Values.Money(spent),
                    Values.Money(Values.Number(st, "remaining")),
                    allocated > 0 ? $"{spent / allocated * 100:0}%" : "-"
                ],
                header: false,
                danger: over));
        }

        var untaggedExpenses = Values.Number(s, "untaggedExpenses");
        var untaggedBills = Values.Number(s, "untaggedBills");
        // The row appears only when the combined untagged total is positive.
        if (untaggedExpenses + untaggedBills > 0)
        {
            table.Add(Line(
                ["Not tagged to a stage", "-", Values.Money(untaggedExpenses), Values.Money(untaggedBills),
                 Values.Money(untaggedExpenses + untaggedBills), "-", "-"], header: false));
        }

        // The fixed widths sum to 850, plus six 10-unit gaps for 910 in all, so the table scrolls
        // sideways instead of squeezing its columns.
        body.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = table });
    }

    static View Tile(string label, string value, string? note = null, bool danger = false)
    {
        var content = new VerticalStackLayout { Spacing = 2 };
        content.Add(new Label { Text = label, FontSize = 12, TextColor = BestTheme.TextMuted });
        content.Add(new Label { Text = value, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = danger ? BestTheme.Danger : BestTheme.TextStrong });
        // The note label is always added but hidden when note is null, so every tile keeps the
        // same three children.
        content.Children.Add(new Label { Text = note ?? string.Empty, FontSize = 11, TextColor = BestTheme.TextMuted, IsVisible = note != null });

        return new Border { Style = BestTheme.CardStyle, Padding = new Thickness(12, 10), Content = content };
    }

    static Grid Line(string[] cells, bool header, bool danger = false)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 3) };
        // Each row is a separate Grid, so fixed widths are what keep the columns aligned from row
        // to row.
        double[] widths = [220, 110, 110, 120, 110, 110, 70];
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(width)));

        for (var i = 0; i < cells.Length; i++)
        {
            // The first column is left-aligned for names and the rest right-aligned for amounts.
            // Header styling takes precedence over danger colouring.
            grid.Add(new Label
            {
                Text = cells[i],
                FontSize = 12,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontAttributes = header ? FontAttributes.Bold : FontAttributes.None,
                TextColor = header ? BestTheme.TextMuted : danger ? BestTheme.Danger : BestTheme.TextStrong,
                HorizontalTextAlignment = i == 0 ? TextAlignment.Start : TextAlignment.End
            }, i, 0);
        }

        return grid;
    }
}
