/*
 * Edits a list of GST rate rows for a bill and keeps it in sync with the form's taxLines extra.
 * The form's FieldChanged event drives the panel. An empty or null name reloads the rows from the
 * loaded record, severalRates turns the panel on or off, taxEditedManually redraws it, and null
 * hides the panel and clears the extra. Every edit writes the rows back through Publish, then
 * either rebuilds the whole grid with Draw or refreshes only the totals. Tax amounts are computed
 * by Tax unless the manual-edit flag is on, in which case the stored amounts are shown and summed.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;

namespace Best.Desktop.Pages.Panels;

/// <summary>
/// One or more GST rate breakdowns carried as a <c>taxLines</c> extra:
/// (taxable, CGST rate, SGST rate, IGST rate) per row, with the tax amounts
/// either computed from the rates or entered manually. Rows arrive from the
/// bill JSON or via "this bill uses several GST rates".
/// </summary>
public sealed class BillRatesPanel : ContentView
{
    private readonly EntityForm form;
    private readonly VerticalStackLayout rows = new() { Spacing = 4 };
    private readonly Label totals = new()
    {
        FontSize = 13,
        FontAttributes = FontAttributes.Bold,
        TextColor = BestTheme.TextStrong
    };
    /// <summary>
    /// Live row objects; the grid's entry boxes write straight into these instances.
    /// </summary>
    private List<Rate> rates = new();

    public BillRatesPanel(EntityForm form)
    {
        this.form = form;
        var add = new Button
        {
            Text = "Add rate row",
            HeightRequest = 32,
            CornerRadius = 6,
            Padding = new Thickness(12, 0),
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.Primary,
            BorderColor = BestTheme.Primary,
            BorderWidth = 1,
            Command = new Command(() =>
            {
                // A new row copies the rates of the first existing row, not the most recent one.
                // With no rows its rates are all zero, and its taxable amount always starts at
                // zero.
                var last = rates.FirstOrDefault();
                rates.Add(new Rate
                {
                    Cgst = last?.Cgst ?? 0,
                    Sgst = last?.Sgst ?? 0,
                    Igst = last?.Igst ?? 0
                });
                Publish();
                Draw();
            })
        };
        Content = new Border
        {
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label
                    {
                        Text = "GST rates on this bill",
                        FontSize = 14,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = BestTheme.TextStrong
                    },
                    new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = rows },
                    totals,
                    add
                }
            }
        };
        // Starts hidden; only Switch makes it visible.
        IsVisible = false;
        form.FieldChanged += name =>
        {
            // A null or empty name reloads the rows from the loaded record's taxLines. Elements
            // that are not objects are skipped, and a missing array gives an empty list.
            if (name is null or "")
                rates = (form.LoadedRecord?["taxLines"] as JsonArray)?.OfType<JsonObject>().Select(l => new Rate
                {
                    Taxable = Values.Number(l, "taxableAmount"),
                    Cgst = Values.Number(l, "cgstRate"),
                    Sgst = Values.Number(l, "sgstRate"),
                    Igst = Values.Number(l, "igstRate"),
                    CgstAmount = Values.Number(l, "cgstAmount"),
                    SgstAmount = Values.Number(l, "sgstAmount"),
                    IgstAmount = Values.Number(l, "igstAmount")
                }).ToList() ?? new();
            // On a load, the panel is shown exactly when the record carried rows. A null name
            // hides it and drops the extra without folding totals back onto the bill.
            if (name == "")
                Switch(rates.Count > 0);
            else if (name == "severalRates")
                Switch(On("severalRates"));
            else if (name == "taxEditedManually")
                Draw();
            else if (name is null)
            {
                IsVisible = false;
                form.SetExtra("taxLines", null);
            }
        };
    }

    /// <summary>
    /// True only when the field holds a JSON boolean true; a missing, non-boolean or false value
    /// reads as false.
    /// </summary>
    private bool On(string name)
        => form.Value(name) is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// A missing or non-numeric field reads as 0.
    /// </summary>
    private decimal Number(string name)
        => form.Value(name) is JsonValue v && v.TryGetValue(out decimal n) ? n : 0;

    /// <summary>
    /// Switched on seeds the collection from the bill's basic amount and
    /// rates; switched off copies the totals and first row's rates back onto
    /// the bill and clears the rows.
    /// </summary>
    private void Switch(bool on)
    {
        // Seeds one row only when none exist. The taxable amount is the basic amount minus the
        // discount, so 1000 with a discount of 100 gives 900. The bill's rates are copied and the
        // amounts stay 0.
        if (on && rates.Count == 0)
            rates.Add(new Rate
            {
                Taxable = Number("basicAmount") - Number("discount"),
                Cgst = Number("cgstRate"),
                Sgst = Number("sgstRate"),
                Igst = Number("igstRate")
            });
        else if (!on && rates.Count > 0 && IsVisible)
        {
            // Folds back only if the panel was visible. The basic amount becomes the sum of the
            // taxable amounts, so rows of 900 and 500 give 1400, and the discount is reset to 0.
            // Only the first row's rates survive, and manual amounts are not copied.
            form.SetValue("basicAmount", rates.Sum(r => r.Taxable));
            form.SetValue("discount", 0m);
            form.SetValue("cgstRate", rates[0].Cgst);
            form.SetValue("sgstRate", rates[0].Sgst);
            form.SetValue("igstRate", rates[0].Igst);
            rates.Clear();
        }
        // Set after the fold, which tests the old visibility. Publish then sees the new state, so
        // switching off with cleared rows publishes null.
        IsVisible = on;
        Publish();
        Draw();
    }

    /// <summary>
    /// Rate is a percentage, rounded to 2 places with midpoints away from zero. For example, 900 at
    /// 9 gives 81.00, and 333.33 at 2.5 gives 8.33325, which rounds to 8.33.
    /// </summary>
    private static decimal Tax(decimal taxable, decimal rate)
        => Math.Round(taxable * rate / 100, 2, MidpointRounding.AwayFromZero);

    private void Draw()
    {
        // Rebuilds every row from scratch, so the indices captured for removal always match the
        // current list.
        var manual = On("taxEditedManually");
        rows.Clear();
        rows.Add(Line(["Taxable amount", "CGST %", "SGST %", "IGST %", "CGST", "SGST", "IGST", ""],
            null, -1, manual));
        for (var i = 0; i < rates.Count; i++)
            rows.Add(Line(null, rates[i], i, manual));
        ShowTotals(manual);
    }

    /// <summary>
    /// In manual mode the stored amounts are summed. Otherwise each row's tax is rounded first and
    /// those results are summed, so the total can differ from taxing the summed taxable amount.
    /// </summary>
    private void ShowTotals(bool manual) => totals.Text =
        $"Taxable {Values.Money(rates.Sum(r => r.Taxable))}   " +
        $"CGST {Values.Money(rates.Sum(r => manual ? r.CgstAmount : Tax(r.Taxable, r.Cgst)))}   " +
        $"SGST {Values.Money(rates.Sum(r => manual ? r.SgstAmount : Tax(r.Taxable, r.Sgst)))}   " +
        $"IGST {Values.Money(rates.Sum(r => manual ? r.IgstAmount : Tax(r.Taxable, r.Igst)))}";

    private Grid Line(string[]? header, Rate? rate, int index, bool manual)
    {
        // Eight fixed widths shared by the header and data rows so that their columns line up.
        double[] widths = [130, 80, 80, 80, 110, 110, 110, 40];
        var grid = new Grid { ColumnSpacing = 6 };
        foreach (var w in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(w)));
        if (header != null)
        {
            // The first column and the empty last column are left-aligned; the others are centred.
            for (var i = 0; i < header.Length; i++)
                grid.Add(new Label
                {
                    Text = header[i],
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = BestTheme.TextMuted,
                    HorizontalTextAlignment = i == 0 || i == 7 ? TextAlignment.Start : TextAlignment.Center
                }, i);
            return grid;
        }
        // Data rows are always built with a rate; only the header call passes null.
        var r = rate!;
        // Each box writes back into the row object through its callback, so edits change the list
        // entry in place.
        grid.Add(Box(r.Taxable, v => r.Taxable = v), 0);
        grid.Add(Box(r.Cgst, v => r.Cgst = v), 1);
        grid.Add(Box(r.Sgst, v => r.Sgst = v), 2);
        grid.Add(Box(r.Igst, v => r.Igst = v), 3);
        // Manual mode makes the amounts editable. Otherwise they are read-only labels computed
        // when the grid is drawn.
        if (manual)
        {
            grid.Add(Box(r.CgstAmount, v => r.CgstAmount = v), 4);
            grid.Add(Box(r.SgstAmount, v => r.SgstAmount = v), 5);
            grid.Add(Box(r.IgstAmount, v => r.IgstAmount = v), 6);
        }
        else
        {
            grid.Add(Shown(Tax(r.Taxable, r.Cgst)), 4);
            grid.Add(Shown(Tax(r.Taxable, r.Sgst)), 5);
            grid.Add(Shown(Tax(r.Taxable, r.Igst)), 6);
        }
        // The icon is dimmed when only one row remains, and no tap handler is attached then, so
        // the last row cannot be removed.
        var remove = new Label
        {
            Text = "\uE711", FontFamily = RoundButton.IconFont, FontSize = 11,
            Padding = new Thickness(8, 6), VerticalOptions = LayoutOptions.Center,
            TextColor = rates.Count > 1 ? BestTheme.Danger : BestTheme.Hint
        };
        ToolTipProperties.SetText(remove, "Remove this rate");
        // The tap removes the row at the index captured when the grid was drawn. Draw then
        // rebuilds all rows, so the indices are renumbered.
        if (rates.Count > 1)
            remove.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { rates.RemoveAt(index); Publish(); Draw(); })
            });
        grid.Add(remove, 7);
        return grid;
    }

    private View Box(decimal value, Action<decimal> changed)
    {
        // Zero shows as empty text. "0.##" in the invariant culture shows at most two decimals, so
        // 12.5 displays as "12.5".
        var entry = new Entry
        {
            Text = value == 0 ? string.Empty : value.ToString("0.##", CultureInfo.InvariantCulture),
            Keyboard = Keyboard.Numeric,
            FontSize = 13,
            HorizontalTextAlignment = TextAlignment.Center,
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong
        };
        entry.TextChanged += (_, _) =>
        {
            // Empty or unparsable text stores 0, and negative values are clamped to 0. Parsing
            // uses the invariant culture with NumberStyles.Number, so the decimal mark is a dot.
            changed(decimal.TryParse(entry.Text, NumberStyles.Number, CultureInfo.InvariantCulture,
                out var v) ? Math.Max(0, v) : 0);
            // Only the totals are refreshed, not the grid, so the entry being typed in is not
            // rebuilt.
            Publish();
            ShowTotals(On("taxEditedManually"));
        };
        return new Border
        {
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            Padding = new Thickness(4, 0),
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = Borderless.NoInnerBorder(entry)
        };
    }

    private static Label Shown(decimal value) => new()
    {
        Text = Values.Money(value), FontSize = 13,
        VerticalOptions = LayoutOptions.Center,
        HorizontalTextAlignment = TextAlignment.Center,
        TextColor = BestTheme.TextMuted
    };

    /// <summary>
    /// One rate row. The three amount properties are read only in manual mode; otherwise the tax is
    /// derived from the taxable amount and the rates.
    /// </summary>
    private sealed class Rate
    {
        public decimal Taxable { get; set; }
        public decimal Cgst { get; set; }
        public decimal Sgst { get; set; }
        public decimal Igst { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
    }

    /// <summary>
    /// Hidden with no rows publishes null; otherwise every row is written out.
    /// </summary>
    private void Publish() => form.SetExtra("taxLines",
        IsVisible || rates.Count > 0
            ? new JsonArray(rates.Select(r => new JsonObject
            {
                ["taxableAmount"] = r.Taxable,
                ["cgstRate"] = r.Cgst,
                ["sgstRate"] = r.Sgst,
                ["igstRate"] = r.Igst,
                ["cgstAmount"] = r.CgstAmount,
                ["sgstAmount"] = r.SgstAmount,
                ["igstAmount"] = r.IgstAmount
            }).ToArray())
            : null);
}
