/*
 * Keeps an editable list of document lines as plain Row objects and redraws every line's controls
 * from that list whenever it changes. Load fills the list from a JSON array, each control's
 * handler writes straight back into its own Row, and ToJson turns the list back into an array.
 * Account and cost-centre choices arrive asynchronously after the view loads and trigger another
 * full redraw. A Row stores only ids, so a line loaded before the choices arrive still shows its
 * account once they do. The running total is recomputed after every amount edit and every redraw.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// The account lines a voucher or a stock document is balanced on. Some documents
/// carry one column of account, cost centre and amount; others carry debit and
/// credit. Accounts and cost centres are the real masters - never an id typed into
/// a field - so a line picks one by what it is called.
/// </summary>
public sealed class VoucherLinesEditor : ContentView, ILinesEditor
{
    /// <summary>
    /// Used only to fetch the account-head and cost-centre lists.
    /// </summary>
    private readonly SessionService session;
    /// <summary>
    /// Fixed for the editor's lifetime. It decides the column layout, the header captions, how many
    /// blank rows an empty document gets, and how the total reads.
    /// </summary>
    private readonly bool debitCredit;
    /// <summary>
    /// The real model: the views are thrown away and rebuilt from it, so anything not written into
    /// a Row is lost on the next Rebuild.
    /// </summary>
    private readonly List<Row> rows = new();
    private readonly VerticalStackLayout host = new() { Spacing = 6 };
    private readonly Label total = new()
    {
        FontAttributes = FontAttributes.Bold,
        HorizontalOptions = LayoutOptions.End,
        TextColor = BestTheme.Primary,
    };
    private readonly Label error = new() { TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false };
    /// <summary>
    /// Stays empty until LoadChoicesAsync finishes, so rows built earlier get pickers with no items
    /// and no selection.
    /// </summary>
    private List<LookupItem> accounts = new();
    private List<LookupItem> centres = new();

    public event Action? LinesChanged;

    public VoucherLinesEditor(SessionService session, bool debitCredit)
    {
        this.session = session;
        this.debitCredit = debitCredit;

        var add = new Button
        {
            Text = "Add line",
            TextColor = BestTheme.Primary,
            BackgroundColor = Colors.Transparent,
            BorderColor = BestTheme.Primary,
            BorderWidth = 1,
            CornerRadius = 4,
            HorizontalOptions = LayoutOptions.Start,
            Command = new Command(() =>
            {
                // Appends a blank line and redraws all lines, not just the new one.
                rows.Add(new Row());
                Rebuild();
            }),
        };

        var body = new VerticalStackLayout { Spacing = 8 };
        body.Children.Add(new Label { Text = "Accounts", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(Header());
        body.Children.Add(host);
        body.Children.Add(error);
        body.Children.Add(add);
        body.Children.Add(total);
        Content = body;

        // Choices are fetched only once the view is loaded, and LoadChoicesAsync ends with its own
        // Rebuild so the pickers fill in.
        Loaded += async (_, _) => await LoadChoicesAsync();
        // With no rows yet, this draws nothing but the zero total.
        Rebuild();
    }

    /// <summary>
    /// Shared by the header and by every line so their columns align: six columns in debit/credit
    /// mode, five otherwise, the last one for the remove icon.
    /// </summary>
    private Grid Columns()
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3, GridUnitType.Star))); // account
        if (debitCredit)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130))); // debit
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130))); // credit
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(140))); // amount
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star))); // cost centre
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star))); // narration
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(32))); // remove
        return grid;
    }

    private View Header()
    {
        var grid = Columns();
        // There are one fewer caption than columns, so the remove column has no heading.
        var labels = debitCredit
            ? new[] { "Account", "Debit", "Credit", "Cost Centre", "Narration" }
            : new[] { "Account", "Amount", "Cost Centre", "Narration" };
        for (var i = 0; i < labels.Length; i++)
        {
            var caption = new Label { Text = labels[i], FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextMuted };
            // Number captions are right-aligned to match the right-aligned number entries below
            // them.
            caption.HorizontalTextAlignment = labels[i] is "Debit" or "Credit" or "Amount" ? TextAlignment.End : TextAlignment.Start;
            grid.Add(caption, i, 0);
        }
        return grid;
    }

    private async Task LoadChoicesAsync()
    {
        var ac = await session.Data.AllAsync("account-heads");
        // Cash and bank books are driven by the voucher's own From/To and party boxes,
        // not chosen as a line: a book is never a valid account line to pick.
        accounts = ac
            .Where(h => Values.Text(h, "cashBankKind") is "" or "None" && (h["isActive"] is not JsonValue active || active!.TryGetValue<bool>(out var v) is false || v))
            .Select(h => new LookupItem(
                Values.Int(h, "id") ?? 0,
                Values.Text(h, "serialNumber"),
                Values.Join(" - ", Values.Text(h, "code"), Values.Text(h, "name"))))
            .OrderBy(i => i.Display, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var cc = await session.Data.AllAsync("cost-centres");
        // Uses the same isActive rule as the account heads.
        centres = cc
            .Where(c => c["isActive"] is not JsonValue active || active!.TryGetValue<bool>(out var v) is false || v)
            .Select(c => new LookupItem(
                Values.Int(c, "id") ?? 0,
                Values.Text(c, "serialNumber"),
                Values.Join(" - ", Values.Text(c, "code"), Values.Text(c, "name"))))
            .OrderBy(i => i.Display, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        Rebuild();
    }

    public void SetError(string? message)
    {
        error.Text = message ?? string.Empty;
        error.IsVisible = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Replaces every current line. Array entries that are not objects are skipped, and an
    /// accountHeadId of zero or less loads as no account.
    /// </summary>
    public void Load(JsonArray? array)
    {
        rows.Clear();
        foreach (var node in array ?? new JsonArray())
            if (node is JsonObject o)
                rows.Add(new Row
                {
                    AccountId = Values.Int(o, "accountHeadId") is int id && id > 0 ? id : null,
                    Amount = Values.Number(o, "amount"),
                    Debit = Values.Number(o, "debit"),
                    Credit = Values.Number(o, "credit"),
                    Narration = Values.Text(o, "narration"),
                    CostCentreId = Values.Int(o, "costCentreId"),
                });

        // A document never opens with zero lines: an empty form offers two rows
        // for debit and credit and one for the rest.
        if (rows.Count == 0)
        {
            rows.Add(new Row());
            if (debitCredit) rows.Add(new Row());
        }
        Rebuild();
    }

    /// <summary>
    /// A line with only a narration or a cost centre counts as unfilled and is dropped. A kept line
    /// with no account is sent with accountHeadId 0, and a blank narration is sent as null.
    /// </summary>
    public JsonArray ToJson()
    {
        var array = new JsonArray();
        // A line nobody filled in is not sent.
        foreach (var row in rows.Where(r => r.AccountId is not null || r.Amount != 0 || r.Debit != 0 || r.Credit != 0))
            array.Add(new JsonObject
            {
                ["accountHeadId"] = row.AccountId ?? 0,
                ["amount"] = row.Amount,
                ["debit"] = row.Debit,
                ["credit"] = row.Credit,
                ["narration"] = string.IsNullOrWhiteSpace(row.Narration) ? null : row.Narration.Trim(),
                ["costCentreId"] = row.CostCentreId,
            });
        return array;
    }

    /// <summary>
    /// Replaces every line's controls, so focus and cursor position in an entry do not survive it,
    /// though the values do because they live in the Row.
    /// </summary>
    private void Rebuild()
    {
        host.Clear();
        foreach (var row in rows) host.Add(BuildRow(row));
        ShowTotal();
    }

    private View BuildRow(Row row)
    {
        var grid = Columns();

        var account = new TypeaheadComboBox
        {
            Placeholder = "Pick the account",
            DisplayText = i => ((LookupItem)i).Display,
            Items = accounts.Cast<object?>().ToList(),
            SelectedItem = accounts.FirstOrDefault(a => a.Id == row.AccountId),
        };
        // Clearing the picker sets the id back to null.
        account.SelectionChanged += (_, _) => row.AccountId = (account.SelectedItem as LookupItem)?.Id;
        grid.Add(Boxed(account), 0, 0);

        var column = 1;
        if (debitCredit)
        {
            // Declared ahead of debit so that debit's handler can clear the credit box once credit
            // is assigned on the next line.
            Entry? credit = null;
            // A line holds a debit or a credit, never both. For example, with credit 50, typing 50
            // in debit sets Credit to 0 and empties the credit box. That emptying fires credit's
            // handler with 0, which leaves the debit alone.
            var debit = Number(row.Debit, v => { row.Debit = v; if (v != 0) { row.Credit = 0; if (credit != null) credit.Text = string.Empty; } ShowTotal(); });
            credit = Number(row.Credit, v => { row.Credit = v; if (v != 0) { row.Debit = 0; debit.Text = string.Empty; } ShowTotal(); });
            grid.Add(Boxed(debit), column++, 0);
            grid.Add(Boxed(credit), column++, 0);
        }
        else
        {
            // Single-column mode only ever writes Amount, leaving Debit and Credit at whatever
            // Load gave them.
            grid.Add(Boxed(Number(row.Amount, v => { row.Amount = v; ShowTotal(); })), column++, 0);
        }

        var centre = new TypeaheadComboBox
        {
            Placeholder = "All departments",
            DisplayText = i => ((LookupItem)i).Display,
            Items = centres.Cast<object?>().ToList(),
            SelectedItem = centres.FirstOrDefault(c => c.Id == row.CostCentreId),
        };
        centre.SelectionChanged += (_, _) => row.CostCentreId = (centre.SelectedItem as LookupItem)?.Id;
        grid.Add(Boxed(centre), column++, 0);

        var narration = new Entry { Text = row.Narration, Placeholder = "Optional", BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong, PlaceholderColor = BestTheme.Hint };
        narration.TextChanged += (_, _) => row.Narration = narration.Text;
        grid.Add(Boxed(narration), column++, 0);

        var remove = new Label
        {
            Text = "\uE711",
            FontFamily = RoundButton.IconFont,
            FontSize = 11,
            TextColor = BestTheme.Danger,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        ToolTipProperties.SetText(remove, "Remove this line");
        remove.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                rows.Remove(row);
                // Removing the last line replaces it with a blank one, so the list never renders
                // empty.
                if (rows.Count == 0) rows.Add(new Row());
                Rebuild();
            }),
        });
        grid.Add(remove, column, 0);

        return grid;
    }

    /// <summary>
    /// Zero shows as an empty box and other values show with at most two decimals in invariant
    /// culture, so 12.5 shows as "12.5".
    /// </summary>
    private static Entry Number(decimal value, Action<decimal> changed)
    {
        var entry = new Entry
        {
            Text = value == 0 ? string.Empty : value.ToString("0.##", CultureInfo.InvariantCulture),
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.End,
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong,
        };
        // Text that does not parse counts as 0. Thousands separators are accepted, so "1,200.5"
        // becomes 1200.5. Math.Round rounds halves to even, so "12.345" is stored as 12.34 while
        // the box still shows what was typed.
        entry.TextChanged += (_, _) => changed(decimal.TryParse(entry.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? Math.Round(d, 2) : 0m);
        return entry;
    }

    private static Border Boxed(View control) => new()
    {
        Stroke = BestTheme.CardBorder,
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = 4 },
        Padding = new Thickness(6, 0),
        BackgroundColor = Colors.White,
        Content = control,
    };

    /// <summary>
    /// In debit/credit mode a mismatch appends the gap and turns the text to the danger colour. For
    /// example, debits of 100 and credits of 80 read "differ by" 20.
    /// </summary>
    private void ShowTotal()
    {
        if (debitCredit)
        {
            var debit = rows.Sum(r => r.Debit);
            var credit = rows.Sum(r => r.Credit);
            total.Text = debit == credit
                ? $"Debit {Values.Money(debit)}   Credit {Values.Money(credit)}"
                : $"Debit {Values.Money(debit)}   Credit {Values.Money(credit)}   - differ by {Values.Money(Math.Abs(debit - credit))}";
            total.TextColor = debit == credit ? BestTheme.Primary : BestTheme.Danger;
        }
        else
        {
            // This branch never touches the colour, so the total keeps the colour it was created
            // with.
            total.Text = $"Total {Values.Money(rows.Sum(r => r.Amount))}";
        }
    }

    /// <summary>
    /// One line's state, which the handlers built in BuildRow mutate directly. ToJson sends all
    /// three amount fields whichever mode is in use.
    /// </summary>
    private sealed class Row
    {
        public int? AccountId { get; set; }
        public decimal Amount { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string? Narration { get; set; }
        public int? CostCentreId { get; set; }
    }
}
