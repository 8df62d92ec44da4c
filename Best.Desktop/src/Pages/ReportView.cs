/*
 * Shows one server-computed report: the user picks a period, Load calls the API through LoadAsync,
 * and Show rebuilds the result area from the returned figures and tables. LoadAsync records the
 * dates it used in loadedFrom and loadedTo, and the export buttons that Show creates read those
 * fields when clicked, not the date boxes. For the "auditor-extract" report, Show adds workbook
 * and scan downloads, and each of its known tabs gets its own export. BuildTable and Cell turn
 * each table into an auto-sized grid of single-line bordered labels.
 */
using Best.ApiClient;
using Best.Api.Contracts;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using static Best.Mobile.Core.Pages.FieldEditors;

namespace Best.Desktop.Pages;

/// <summary>Report viewer - build it once (session, report name + its parameters); the server computes, the client
/// only displays. Tables with more than one block show as tabs; single-block reports show straight away; dash figures
/// sit at the top. Period reports (<paramref name="optionalPeriod"/>) carry an "Limit to a period" checkbox whose
/// greyed dates default to the current financial year so far; other reports always send both dates.</summary>
public sealed class ReportView : ContentView
{
    private readonly SessionService session;
    private readonly string report;
    private readonly bool optionalPeriod;
    private readonly DateBox from, to;
    private readonly CheckBox limit;
    private readonly Button load;
    private readonly ActivityIndicator busy;
    private readonly Label status;
    /// <summary>
    /// Cleared and refilled on every successful load; it sits inside a horizontal ScrollView, so a
    /// table wider than the window scrolls sideways instead of squeezing.
    /// </summary>
    private readonly VerticalStackLayout result = new() { Spacing = 14 };

    /// <summary>The period the result on screen was computed for - the Excel export writes exactly that.</summary>
    private DateTime loadedFrom, loadedTo;

    /// <summary>Caps any single report cell's width, so a narrow-column report can't stretch one cell across
    /// the page.</summary>
    private const double MaxCellWidth = 260;

    public ReportView(SessionService session, string report, bool optionalPeriod)
    {
        this.session = session;
        this.report = report;
        this.optionalPeriod = optionalPeriod;
        DateTime toDate = DateTime.Today;
        // The default period starts on the 1 April that opens the current financial year. For
        // example, in February it is 1 April of the previous year, and in May it is 1 April of the
        // same year.
        DateTime fromDate = new(toDate.Month >= 4 ? toDate.Year : toDate.Year - 1, 4, 1);
        from = new DateBox(required: true) { Date = fromDate };
        to = new DateBox(required: true) { Date = toDate, RelativeTo = fromDate };
        // Keeps the To box's RelativeTo in step with whatever From is changed to, not just its
        // starting date.
        from.DateChanged += (_, _) => to.RelativeTo = from.Date;

        limit = CheckBoxLook.WhiteTick(new CheckBox
        {
            IsChecked = false, Color = BestTheme.Primary,
            WidthRequest = 32, MinimumWidthRequest = 32,
        });

        load = new Button { Text = "Load", HeightRequest = 38, MinimumWidthRequest = 110, CornerRadius = 6, VerticalOptions = LayoutOptions.Center, BackgroundColor = BestTheme.Primary, TextColor = Colors.White };
        load.Command = new Command(async () => await LoadAsync());
        busy = new ActivityIndicator { IsRunning = false, IsVisible = false, Color = BestTheme.Primary, HeightRequest = 26, WidthRequest = 26 };
        status = new Label { IsVisible = false, FontSize = 13, TextColor = BestTheme.TextMuted, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(14, 0) };

        // The spans add up to 12 in both layouts: checkbox 3, From 3, To 3 and Load 3 with the
        // checkbox, or From 3, To 3 and Load 6 without it.
        FluidForm filters = new();
        if (optionalPeriod)
        {
            filters.Add(new HorizontalStackLayout
            {
                Spacing = 4, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 14, 0, 0),
                Children =
                {
                    limit,
                    new Label { Text = "Limit to a period", VerticalOptions = LayoutOptions.Center, TextColor = BestTheme.TextStrong },
                },
            }, span: 3);
        }
        filters.Add(FloatingBox("From", from).box, span: 3);
        filters.Add(FloatingBox("To", to).box, span: 3);
        filters.Add(new HorizontalStackLayout { Spacing = 10, Margin = new Thickness(0, 10, 0, 0), Children = { load, busy } }, span: optionalPeriod ? 3 : 6);

        Content = new ScrollView
        {
            Orientation = ScrollOrientation.Vertical,
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(8, 8),
                Spacing = 14,
                Children =
                {
                    filters,
                    status,
                    new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = result },
                },
            },
        };
        EnterKeyNavigation.Attach(filters, load);
        // Only period-optional reports tie the date boxes to the checkbox; for other reports the
        // boxes stay enabled and are always sent.
        if (optionalPeriod)
        {
            limit.CheckedChanged += (_, _) => from.IsEnabled = to.IsEnabled = limit.IsChecked;
            // The handler fires only on a change, so the boxes are disabled here to match the
            // checkbox's initial unchecked state.
            from.IsEnabled = to.IsEnabled = false;
        }
    }

    private async Task LoadAsync()
    {
        // Disabling Load stops a second request from starting while one is in flight; the finally
        // block turns it back on whatever happens.
        load.IsEnabled = false;
        busy.IsVisible = busy.IsRunning = true;
        status.IsVisible = true;
        status.Text = "Loading report...";
        try
        {
            // Reports without an optional period are always limited; optional ones are limited
            // only when the box is ticked, otherwise both dates go to the server as null.
            bool limited = !optionalPeriod || limit.IsChecked;
            // These are taken from the boxes, falling back to today for an empty box, even when
            // the request sends no dates, so the export buttons always have a concrete range.
            loadedFrom = from.Date ?? DateTime.Today;
            loadedTo = to.Date ?? DateTime.Today;
            ReportDto data = await session.Api.GetReportAsync(report, limited ? from.Date : null, limited ? to.Date : null);
            // The status line is hidden only on success. On an ApiException it keeps the server's
            // message in the danger colour until the next load or export.
            Show(data);
            status.IsVisible = false;
        }
        catch (ApiException exception)
        {
            status.Text = exception.FullMessage;
            status.TextColor = BestTheme.Danger;
        }
        finally
        {
            busy.IsVisible = busy.IsRunning = false;
            load.IsEnabled = true;
        }
    }

    private void Show(ReportDto data)
    {
        result.Clear();
        // Resets the colour an earlier error may have left on the status label.
        status.TextColor = BestTheme.TextMuted;
        HorizontalStackLayout figures = new() { Spacing = 28 };
        // Each figure is shown with the app's currency symbol in front, and in the danger colour
        // when the server flags it as negative.
        foreach (ReportFigure figure in data.Figures)
        {
            figures.Add(new VerticalStackLayout
            {
                Spacing = 0,
                Children =
                {
                    new Label { Text = figure.Label, FontSize = 12, TextColor = BestTheme.TextMuted },
                    new Label { Text = AppFormats.Symbol + " " + figure.Value, FontSize = 15, FontAttributes = FontAttributes.Bold,
                        TextColor = figure.Negative ? BestTheme.Danger : BestTheme.TextStrong },
                },
            });
        }
        result.Add(figures);
        // The whole-period downloads appear above the tables only for this report name. They use
        // the recorded period, so they match what is on screen even if the boxes were edited
        // afterwards.
        if (report == "auditor-extract")
        {
            result.Add(new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    ExportButton("Export all to Excel", "One workbook: a sheet each for invoices, purchase bills and receipts",
                        () => session.Api.GetAuditorWorkbookAsync(loadedFrom, loadedTo)),
                    ExportButton("Download bill scans (zip)", "Every purchase bill scan of the period in one zip",
                        () => session.Api.GetAuditorScansAsync(loadedFrom, loadedTo)),
                },
            });
        }
        // One table is shown directly under a bold title with its row count; several become tabs;
        // with no tables, only the figures row is added.
        if (data.Tables.Count == 1)
        {
            ReportTable table = data.Tables[0];
            result.Add(new Label { Text = $"{table.Title} ({table.Rows.Count})", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong });
            result.Add(BuildTable(table));
        }
        else if (data.Tables.Count > 1)
        {
            TabStrip tabs = new();
            foreach (ReportTable table in data.Tables)
            {
                VerticalStackLayout page = new() { Spacing = 10 };
                // A tab gets its own export only when AuditorTab knows its title; any other table
                // in this report has no per-tab button.
                if (report == "auditor-extract" && AuditorTab(table.Title) is string auditorTab)
                {
                    page.Add(new HorizontalStackLayout
                    {
                        Children = { ExportButton("Export to Excel", "Only the " + table.Title.ToLowerInvariant(),
                            () => session.Api.GetAuditorWorkbookAsync(loadedFrom, loadedTo, auditorTab)) },
                    });
                }
                page.Add(BuildTable(table));
                tabs.Add($"{table.Title} ({table.Rows.Count})", page);
            }
            result.Add(tabs);
        }
    }

    /// <summary>The report's table title to the server's auditor-extract sheet code.</summary>
    private static string? AuditorTab(string title) => title switch
    {
        "Invoices" => "Invoices",
        "Purchase bills" => "PurchaseBills",
        "Receipts" => "Receipts",
        _ => null,
    };

    /// <summary>An Excel export button - fetches the built workbook and puts it in the Downloads folder.</summary>
    private Button ExportButton(string text, string tip, Func<Task<(byte[] bytes, string fileName)>> fetch)
    {
        Button button = new()
        {
            Text = text, HeightRequest = 32, CornerRadius = 6, Padding = new Thickness(12, 0), FontSize = 13,
            BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary,
            BorderColor = BestTheme.Primary, BorderWidth = 1,
        };
        // The tooltip explains what the download contains, since the button text is short.
        ToolTipProperties.SetText(button, tip);
        button.Command = new Command(async () =>
        {
            // Disabling only this button stops repeat clicks on it, while the other export buttons
            // and Load stay usable.
            button.IsEnabled = false;
            status.IsVisible = true;
            status.TextColor = BestTheme.TextMuted;
            status.Text = "Preparing " + text.ToLowerInvariant() + "...";
            try
            {
                (byte[] bytes, string fileName) = await fetch();
                (string? path, string message) = await DownloadsFolder.SaveAsync(Window?.Page, bytes, fileName);
                // A null path means saving did not happen, and the helper's message is shown as an
                // error; otherwise only the file name, not the full path, is shown.
                status.TextColor = path == null ? BestTheme.Danger : BestTheme.Success;
                status.Text = path == null ? message : "Saved to your Downloads folder: " + System.IO.Path.GetFileName(path);
            }
            catch (ApiException exception)
            {
                status.TextColor = BestTheme.Danger;
                status.Text = exception.FullMessage;
            }
            finally
            {
                button.IsEnabled = true;
            }
        });
        return button;
    }

    private static View BuildTable(ReportTable table)
    {
        // Real grid lines, and only as wide as the contents - the border sits around the grid itself, not the
        // whole page width.
        Grid grid = new() { ColumnSpacing = 0, RowSpacing = 0 };
        // Auto columns size to their widest cell, so the grid and its border end where the
        // contents end instead of filling the page.
        for (int i = 0; i < table.Columns.Count; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int c = 0; c < table.Columns.Count; c++)
            grid.Add(Cell(table.Columns[c], table.RightAligned[c], header: true, striped: false), c, 0);
        for (int r = 0; r < table.Rows.Count; r++)
        {
            // Data row r goes in grid row r + 1 below the header. Each row must have at least as
            // many cells as there are columns.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int c = 0; c < table.Columns.Count; c++)
                grid.Add(Cell(table.Rows[r][c], table.RightAligned[c], header: false, striped: r % 2 == 1), c, r + 1);
        }

        // An empty table shows a short message instead of a header-only grid.
        if (table.Rows.Count == 0)
            return new Label { Text = "Nothing in this period.", TextColor = BestTheme.TextMuted, FontSize = 13 };

        return new Border
        {
            Stroke = BestTheme.CardBorder, StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = grid,
            HorizontalOptions = LayoutOptions.Start,
        };
    }

    private static View Cell(string text, bool right, bool header, bool striped)
    {
        // One line per cell; text longer than the capped cell width is cut off with an ellipsis, and a tooltip
        // shows the full text.
        Label label = new()
        {
            Text = text,
            FontSize = 13,
            FontAttributes = header ? FontAttributes.Bold : FontAttributes.None,
            TextColor = BestTheme.TextStrong,
            HorizontalTextAlignment = right ? TextAlignment.End : TextAlignment.Start,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        ToolTipProperties.SetText(label, text);
        // With MinimumWidthRequest 84 and MaxCellWidth 260, every auto column ends up between 84
        // and 260 units wide. The cell's background gives the header and stripes their colour, and
        // the outer border draws the frame.
        return new Border
        {
            BackgroundColor = header ? BestTheme.PrimaryLight : (striped ? Color.FromArgb("#F8F9FA") : Colors.White),
            StrokeThickness = 0,
            Padding = new Thickness(10, 6),
            MinimumWidthRequest = 84,
            MaximumWidthRequest = MaxCellWidth,
            Content = label,
        };
    }
}
