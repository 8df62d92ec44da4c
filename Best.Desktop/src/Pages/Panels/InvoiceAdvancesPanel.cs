/*
 * Shows the advances of the invoice's customer that are not yet adjusted, and lets the user tick
 * which ones this invoice adjusts. Every form field change goes through OnFieldChangedAsync. On a
 * reset or a project change, LoadAsync finds the customer, fetches the advances from the API,
 * prunes the ticks to what came back and redraws the rows. The ticked set, the offered list and
 * the shownFor key are shared by all methods. Publish pushes the ticks to the form as a sorted id
 * array, and ShowTotals subtracts the ticked amounts from the form's total.
 */
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using System.Text.Json.Nodes;
using Grid = Microsoft.Maui.Controls.Grid;
using HorizontalStackLayout = Microsoft.Maui.Controls.HorizontalStackLayout;
using Label = Microsoft.Maui.Controls.Label;
using TapGestureRecognizer = Microsoft.Maui.Controls.TapGestureRecognizer;
using VerticalStackLayout = Microsoft.Maui.Controls.VerticalStackLayout;
using View = Microsoft.Maui.Controls.View;

namespace Best.Desktop.Pages.Panels;

/// <summary>
/// The invoice page's "Advances from this customer" section: every advance
/// (customer receipt) of the invoice's customer that no invoice has
/// adjusted yet, each ticked to be adjusted against this invoice.
/// Ticks are published as the record's <c>adjustedReceiptIds</c>.
/// </summary>
public sealed class InvoiceAdvancesPanel : ContentView
{
    private readonly SessionService session;
    private readonly EntityForm form;
    private readonly VerticalStackLayout rows = new() { Spacing = 0 };
    private readonly Label badge = new() { FontSize = 11, TextColor = Colors.White, Padding = new Thickness(7, 1) };
    private readonly Border badgeBox;
    private readonly Label totals = new() { FontSize = 13, HorizontalTextAlignment = TextAlignment.End, TextColor = BestTheme.TextStrong };
    /// <summary>
    /// Receipt ids the user has ticked. They survive reloads but are pruned to the ids in offered
    /// after each successful load.
    /// </summary>
    private readonly HashSet<int> ticked = new();
    private List<JsonObject> offered = new();
    /// <summary>
    /// Customer and invoice id of the last load that was started. Null forces the next LoadAsync to
    /// fetch again.
    /// </summary>
    private (int customer, int invoice)? shownFor;

    public InvoiceAdvancesPanel(SessionService session, EntityForm form)
    {
        this.session = session;
        this.form = form;

        // Hidden until Publish finds at least one tick.
        badgeBox = new Border
        {
            BackgroundColor = BestTheme.Primary,
            StrokeThickness = 0,
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
            Content = badge
        };

        var body = new VerticalStackLayout { Spacing = 8, Children = { rows, totals } };

        var arrow = new Label { Text = "\uE70D", FontFamily = RoundButton.IconFont, FontSize = 11, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center };

        var header = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { arrow, new Label { Text = "Advances from this customer", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center }, badgeBox },
            // Collapsible: tapping the header hides or shows the list.
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        body.IsVisible = !body.IsVisible;
                        arrow.Text = body.IsVisible ? "\uE70D" : "\uE76C";
                    })
                }
            }
        };

        Content = new Border
        {
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            Padding = new Thickness(10, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout { Spacing = 6, Children = { header, body } }
        };
        // The panel stays hidden until a load with a known customer succeeds.
        IsVisible = false;

        // Every field change, whatever its name, comes through here.
        form.FieldChanged += async name => await OnFieldChangedAsync(name);
    }

    /// <summary>
    /// Null and empty both clear the ticks, but only an empty name reads ticks back from the loaded
    /// record. Entries that are not positive ints are dropped, e.g. [3, "x", 0, 7] gives {3, 7}.
    /// </summary>
    private async Task OnFieldChangedAsync(string name)
    {
        // An empty name means the record was reset: forget the ticks.
        if (name is null or "")
        {
            ticked.Clear();
            shownFor = null;
            // A loaded record carries its own ticks.
            if (name == "" && form.LoadedRecord?["adjustedReceiptIds"] is JsonArray linked)
                foreach (var id in linked.Select(n => (n as JsonValue) is { } v && v.TryGetValue<int>(out var i) ? i : 0).Where(i => i > 0))
                    ticked.Add(id);
            Publish();
        }
        // Other field names skip the reload but still schedule the delayed resum below. Each
        // change schedules its own resum.
        if (name is null or "" or "projectId")
            await LoadAsync();
        // The total may be filled after the advances load; resum.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(900), ShowTotals);
    }

    /// <summary>
    /// The customer of the picked project, or the invoice's own (no-project).
    /// </summary>
    private async Task<int?> CustomerAsync()
    {
        // If a project is picked but is missing from the cached list, the result is null and the
        // panel hides. It does not fall back to the record's customer.
        if (form.Value("projectId") is JsonValue pv && pv.TryGetValue<int>(out var projectId) && projectId > 0)
        {
            var project = (await session.Data.AllAsync("projects")).FirstOrDefault(x => Values.Int(x, "id") == projectId);
            return project is null ? (int?)null : Values.Int(project, "customerId");
        }
        // A new invoice with no project has no loaded record, so there is no customer.
        return form.LoadedRecord is null ? (int?)null : Values.Int(form.LoadedRecord, "customerId");
    }

    private async Task LoadAsync()
    {
        // The invoice's own customer: off the project where one is picked,
        // off its own record otherwise. No customer yet: nothing to offer.
        var customer = await CustomerAsync();
        if (customer is not int c)
        {
            IsVisible = false;
            offered = new();
            shownFor = null;
            return;
        }
        // An unsaved invoice is keyed and queried with invoice id 0.
        var key = (c, form.RecordId ?? 0);
        if (shownFor == key) return; // identical load already in hand
        // The key is set before the request, so an identical call made while this one awaits
        // returns early. The catch below resets it.
        shownFor = key;
        try
        {
            // A failed request leaves nothing on offer and the ticks untouched; the panel hides
            // and the next load asks again.
            offered = ((await session.Api.GetJsonAsync($"api/v1/invoices/advances?customerId={c}&invoiceId={key.Item2}")) as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        }
        catch (Best.ApiClient.ApiException)
        {
            offered = new();
            shownFor = null;
            IsVisible = false;
            return;
        }

        // Ticks stay valid only among what is now on offer.
        ticked.RemoveWhere(id => !offered.Any(r => Values.Int(r, "id") == id));
        // Publish before drawing so the form's adjustedReceiptIds matches the pruned ticks, e.g.
        // ticks {3, 7} with offered ids 3 and 5 become {3}.
        Publish();
        Draw();
        IsVisible = true;
    }

    private void Draw()
    {
        rows.Clear();
        // With nothing on offer, a message replaces the table, and the totals still show the full
        // invoice total.
        if (offered.Count == 0)
        {
            rows.Add(new Label { Text = "No unadjusted advance from this customer.", FontSize = 13, TextColor = BestTheme.TextMuted });
            ShowTotals();
            return;
        }
        // The header row puts an empty label in the tick column so its columns line up with the
        // data rows.
        rows.Add(Row(new Label(), "Receipt No", "Date", "Amount", "Remarks", header: true));
        foreach (var r in offered)
        {
            // A row without an id uses 0. Ticking it adds 0 to the set.
            var id = Values.Int(r, "id") ?? 0;
            var tick = CheckBoxLook.WhiteTick(new CheckBox { IsChecked = ticked.Contains(id), Color = BestTheme.Primary, WidthRequest = 32, MinimumWidthRequest = 32 });
            // Each box captures its own row's id. Every toggle republishes and resums at once
            // rather than waiting for a reload.
            tick.CheckedChanged += (_, e) => { if (e.Value) ticked.Add(id); else ticked.Remove(id); Publish(); ShowTotals(); };
            // A receipt date that does not parse as a DateTime shows blank.
            rows.Add(Row(tick, Values.Text(r, "serialNumber"),
                r["receiptDate"] is JsonValue v && v.TryGetValue<DateTime>(out var d) ? Values.ShortDate(d) : "",
                Values.Money(Values.Number(r, "amount")), Values.Text(r, "remarks"), false));
        }
        ShowTotals();
    }

    /// <summary>
    /// The four fixed column widths and the star remarks column are the same for every row, which
    /// is what keeps the header aligned with the data.
    /// </summary>
    private static Grid Row(View tick, string serial, string date, string amount, string remarks, bool header)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(36));
        grid.ColumnDefinitions.Add(new ColumnDefinition(100));
        grid.ColumnDefinitions.Add(new ColumnDefinition(110));
        grid.ColumnDefinitions.Add(new ColumnDefinition(120));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Label lbl(string text, bool right = false) => new() { Text = text, FontSize = 13, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center, FontAttributes = header ? FontAttributes.Bold : FontAttributes.None, TextColor = header ? BestTheme.TextMuted : BestTheme.TextStrong, HorizontalTextAlignment = right ? TextAlignment.End : TextAlignment.Start };
        grid.Add(tick, 0, 0);
        grid.Add(lbl(serial, false), 1, 0);
        grid.Add(lbl(date, false), 2, 0);
        grid.Add(lbl(amount, true), 3, 0);
        var remarksLabel = lbl(remarks);
        ToolTipProperties.SetText(remarksLabel, remarks); // full remark on hover
        grid.Add(remarksLabel, 4, 0);
        return grid;
    }

    private void Publish()
    {
        // Ids go out in ascending order whatever order they were ticked in, e.g. ticks 7 then 3
        // publish [3, 7].
        form.SetExtra("adjustedReceiptIds", new JsonArray([.. ticked.OrderBy(i => i).Select(i => (JsonNode)JsonValue.Create(i)!)]));
        badge.Text = $"{ticked.Count} adjusted";
        badgeBox.IsVisible = ticked.Count > 0;
    }

    private void ShowTotals()
    {
        // A missing or unparsable invoice total counts as 0, so before it is filled the adjusted
        // amount shows as excess.
        var invoice = form.Value("totalAmount") is JsonValue t && t.TryGetValue<decimal>(out var v) ? v : 0m;
        // Only ticked ids that are also on offer are summed.
        var adjusted = offered.Where(r => ticked.Contains(Values.Int(r, "id") ?? 0)).Sum(r => Values.Number(r, "amount"));
        var due = invoice - adjusted;
        // A negative balance flips the caption and shows its absolute value, e.g. total 1000 less
        // adjusted 1200 gives "Excess advance" with 200.
        totals.Text = $"Invoice total  {Values.Money(invoice)}\nLess: advance adjusted  {Values.Money(adjusted)}\n{(due < 0 ? "Excess advance  " : "Balance due  ")}{Values.Money(Math.Abs(due))}";
    }
}
