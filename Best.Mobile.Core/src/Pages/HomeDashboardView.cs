/*
 * Builds a dashboard screen from one API call and rebuilds it on every Loaded event. LoadAsync
 * fetches a HomeDashboardDto through the session, then appends a management summary and an
 * ongoing-projects section to the host stack, skipping either one that is null. The summary and
 * project builders assemble their cards from small helpers: Figure, PartyList and Row, ProjectCard
 * with Bar and Chip, and Head, Link and Muted. Every tappable card, label and link passes a route
 * string to the open callback. Layout differs by platform and idiom: phones stack the party lists,
 * and only WinUI puts headings beside their notes.
 */
using System.Windows.Input;
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Math = System.Math;

namespace Best.Mobile.Core.Pages;

/// <summary>Admin-only landing page: a server-rendered management summary and the active (Contract) projects.</summary>
public sealed class HomeDashboardView : ContentView
{
    /// <summary>
    /// Supplies the Api client that LoadAsync calls; it is read nowhere else.
    /// </summary>
    private readonly SessionService session;
    /// <summary>
    /// Receives a route string such as "/contracting/receivables" from every tap gesture built
    /// here; the view itself never navigates.
    /// </summary>
    private readonly Action<string> open;
    /// <summary>
    /// The only child of Content; LoadAsync empties and refills it, so it holds the current
    /// sections.
    /// </summary>
    private readonly VerticalStackLayout host;

    public HomeDashboardView(SessionService session, Action<string> open)
    {
        // WinUi gets a touch more air so the pages do not read as cramped next to the navigation.
        host = new VerticalStackLayout { Spacing = 22, Padding = DeviceInfo.Platform == DevicePlatform.WinUI ? new Thickness(16, 4, 16, 28) : new Thickness(0, 12, 0, 8) };
        // Both references are stored before any Loaded event can fire, because the handler and the
        // tap commands read them later.
        this.session = session;
        this.open = open;
        Content = host;
        // The async lambda is awaited inside the handler, so an exception other than ApiException
        // escapes from an async void event handler. Each Loaded event runs the load again, and
        // LoadAsync clears host before it appends the sections.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Clears the page, awaits the dashboard, then adds sections in a fixed order, summary above
    /// projects. Error handling has three outcomes. A 403 or 404 leaves the page blank with no
    /// message. Any other ApiException shows a single muted line. Any other exception type is not
    /// caught here.
    /// </summary>
    private async Task LoadAsync()
    {
        // The page stays empty for as long as the request is in flight; old sections are not kept
        // until new data arrives.
        host.Clear();
        HomeDashboardDto dto;
        try
        {
            dto = await session.Api.GetHomeDashboardAsync();
        }
        catch (ApiException ex) when ((int)ex.Status is 403 or 404)
        {
            return;
        }
        catch (ApiException)
        {
            host.Add(Muted("The management summary could not be loaded just now.", 13));
            return;
        }

        // Each part of the DTO is optional, so the page can show the summary only, the projects
        // only, both or neither.
        if (dto.Summary is { } summary) host.Add(Summary(summary));
        if (dto.Ongoing is { } projects) host.Add(Ongoing(projects));
    }

    /// <summary>
    /// The summary is built as a heading, a grid of eight figure cards and a one-line expense
    /// breakdown, followed by the two party lists. The lists are stacked on phones and shown side
    /// by side on any other idiom.
    /// </summary>
    private View Summary(ManagementSummaryDto d)
    {
        var pinned = new VerticalStackLayout { Spacing = 10 };
        pinned.Add(Head("Management summary", $"as on {d.AsOn:dd MMM yyyy} - financial year from {d.YearStart:dd MMM yyyy}"));

        // Tones follow the sign of the value. Receivable above 0 is Danger, pending payments above
        // 0 get the amber colour and net cash below 0 is Danger, otherwise Success. A null tone
        // falls back to TextStrong in Figure. The net cash and advances cards pass a null route,
        // so they are not tappable. The advances subtitle adds the supplier part only when
        // SupplierAdvances is above 0.
        var figures = new List<View>
        {
            Figure("money_in", "Receivable - owed to us", Values.Money(d.ReceivableOutstanding),
                d.ReceivableOutstanding > 0 ? BestTheme.Danger : null,
                $"{d.CustomersOwing} customer(s) owe - over 90 days {Values.Money(d.ReceivableOver90)}", "/contracting/receivables"),
            Figure("money_out", "Pending payments - owed by us", Values.Money(d.PayablePending),
                d.PayablePending > 0 ? Color.FromArgb("#B07800") : null,
                $"{d.BillsPending} bill(s), {d.SuppliersOwed} supplier(s) - over 30 days {Values.Money(d.PayableOver30)}", "/contracting/purchase-bills"),
            Figure("sale", "Income (received) this month", Values.Money(d.IncomeThisMonth),
                BestTheme.Success, $"last month {Values.Money(d.IncomeLastMonth)} - this year {Values.Money(d.IncomeThisYear)}", "/contracting/receipts"),
            Figure("price", "Expenses (paid out) this month", Values.Money(d.ExpensesThisMonth),
                null, $"last month {Values.Money(d.ExpensesLastMonth)} - this year {Values.Money(d.ExpensesThisYear)}", "/contracting/expenses"),
            Figure("kpi_scorecard", "Net cash this month", Values.Money(d.NetThisMonth),
                d.NetThisMonth < 0 ? BestTheme.Danger : BestTheme.Success,
                $"income less expenses - this year {Values.Money(d.NetThisYear)}", null),
            Figure("invoice", "Billed this month", Values.Money(d.BilledThisMonth),
                null, $"this year {Values.Money(d.BilledThisYear)}", "/contracting/invoices"),
            Figure("bank", "Advances held", Values.Money(d.AdvancesHeld),
                null, $"from customers, not yet billed against{(d.SupplierAdvances > 0 ? $" - paid to suppliers in advance {Values.Money(d.SupplierAdvances)}" : string.Empty)}", null),
            Figure("project", "Work in hand", $"{d.ActiveProjects} active",
                null, $"{d.QuotesAwaiting} quote(s) sent, awaiting a decision - {Values.Money(d.QuotesAwaitingValue)}", "/contracting/proposals"),
        };

        pinned.Add(new CardGrid(figures));
        pinned.Add(Muted(
            $"This month's expenses: projects {Values.Money(d.ExpensesProject)} - suppliers {Values.Money(d.ExpensesSupplier)} - direct purchases {Values.Money(d.ExpensesDirect)} - administrative {Values.Money(d.ExpensesAdministrative)} - advertising {Values.Money(d.ExpensesAdvertisement)}", 12));

        // When a list is empty, PartyList returns the title and the empty-state message without
        // the border.
        var debtors = PartyList("Top customers who owe us", "Customer", "Projects", "Outstanding", d.TopDebtors, "Nobody owes anything.");
        var suppliers = PartyList("Top suppliers we owe", "Supplier", "Bills", "Pending", d.TopSuppliers, "No supplier bill is pending.");

        // This check uses Idiom, while Head checks Platform. A tablet that is not on WinUI
        // therefore gets the two-column lists but a stacked heading.
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
        {
            pinned.Add(debtors);
            pinned.Add(suppliers);
        }
        else
        {
            // Two equal star columns split the width evenly between debtors and suppliers, with 16
            // between them.
            var columns = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 16 };
            columns.Add(debtors, 0, 0);
            columns.Add(suppliers, 1, 0);
            pinned.Add(columns);
        }

        return pinned;
    }

    /// <summary>
    /// Builds a card with an icon and label row, the value in large bold text and a subtitle capped
    /// at two lines. Only a non-null route adds the tooltip, the tap command and the hover glow.
    /// </summary>
    private View Figure(string icon, string label, string value, Color? tone, string sub, string? route)
    {
        var inner = new VerticalStackLayout { Spacing = 4 };
        inner.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Image { Source = BestImages.Source(icon + ".svg"), WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Center },
                new Label { Text = label, FontSize = 13, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation },
            },
        });
        inner.Children.Add(new Label { Text = value, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = tone ?? BestTheme.TextStrong });
        inner.Children.Add(new Label { Text = sub, FontSize = 12, TextColor = BestTheme.TextMuted, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation });

        var card = new Border { Style = BestTheme.CardStyle, Padding = new Thickness(16, 14), Content = inner };
        if (route is not null)
        {
            // The tooltip keeps the text before the first " - ". For example, "Receivable - owed
            // to us" becomes "Open Receivable", and a label without that separator is used whole.
            ToolTipProperties.SetText(card, $"Open {label.Split(" - ")[0]}");
            // The lambda captures this card's route, so each card opens its own page.
            card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => open(route)) });
            Cards.AddHoverGlow(card);
        }
        return card;
    }

    /// <summary>
    /// Renders a titled table with a header row and one row per DTO, in the order given, inside a
    /// rounded bordered box. It expects a non-null list, since Count is read directly. An empty
    /// list returns only the title and the none text.
    /// </summary>
    private static View PartyList(string title, string who, string count, string amount, IReadOnlyList<PartyBalanceDto> rows, string none)
    {
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Add(new Label { Text = title, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, Margin = new Thickness(0, 0, 0, 6) });
        if (rows.Count == 0)
        {
            stack.Add(Muted(none, 13));
            return stack;
        }

        stack.Add(Row(who, count, amount, header: true));
        foreach (var row in rows)
            stack.Add(Row(row.Name, row.Count.ToString(), Values.Money(row.Amount), header: false));

        return new Border
        {
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = stack,
        };
    }

    /// <summary>
    /// Each row is three columns: a star-width name and fixed widths of 80 and 130 for the count
    /// and amount, which keeps the numbers aligned from row to row. Header rows are bold and muted,
    /// and every cell stays on one truncated line.
    /// </summary>
    private static Grid Row(string a, string b, string c, bool header)
    {
        // The local function reads header from the enclosing call, so all three cells of a row
        // share one style.
        Label Cell(string text, bool right) => new Label
        {
            Text = text,
            FontSize = 13,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
            FontAttributes = header ? FontAttributes.Bold : FontAttributes.None,
            TextColor = header ? BestTheme.TextMuted : BestTheme.TextStrong,
            HorizontalTextAlignment = right ? TextAlignment.End : TextAlignment.Start,
        };

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(80), new ColumnDefinition(130) },
            Padding = new Thickness(0, 5),
        };
        var name = Cell(a, false);
        ToolTipProperties.SetText(name, a);   // the column is narrow for two-word names; show the full name
        grid.Add(name, 0, 0);
        grid.Add(Cell(b, true), 1, 0);
        grid.Add(Cell(c, true), 2, 0);
        return grid;
    }

    /// <summary>
    /// Builds the projects header, then one card per project and, when the server reports hidden
    /// projects, a note. With no projects only the message follows the header, and the hidden note
    /// is skipped.
    /// </summary>
    private View Ongoing(OngoingProjectsDto d)
    {
        var body = new VerticalStackLayout { Spacing = 10 };

        // The total is red only when FinishedOutstanding is above 0; zero or less uses TextStrong.
        var total = new Label
        {
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = "Outstanding on finished projects  ", TextColor = BestTheme.TextMuted },
                    new Span { Text = Values.Money(d.FinishedOutstanding), FontAttributes = FontAttributes.Bold, TextColor = d.FinishedOutstanding > 0 ? BestTheme.Danger : BestTheme.TextStrong },
                },
            },
        };
        ToolTipProperties.SetText(total, "Receivables of the projects that are finished - open the report");
        total.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => open("/contracting/receivables")) });

        // Column 1 is never filled; its star width pushes the total and the "View all" link to the
        // right edge.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 14,
        };
        header.Add(new HorizontalStackLayout { Spacing = 10, Children = { new Label { Text = "Ongoing projects", FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center }, Muted($"{d.ActiveProjects} active", 13) } }, 0, 0);
        header.Add(total, 2, 0);
        header.Add(Link("View all", "/contracting/stage-status"), 3, 0);
        body.Add(header);

        if (d.Projects.Count == 0)
        {
            body.Add(Muted("No project is Active right now.", 13));
            return body;
        }

        // One card per project, built in the order the server sent them.
        body.Add(new CardGrid(d.Projects.Select(ProjectCard).ToList()));

        // The note is plain muted text; the full list is reached through the header link.
        if (d.Hidden > 0)
            body.Add(Muted($"{d.Hidden} more active project(s) - View all.", 12));

        return body;
    }

    /// <summary>
    /// The project name links to stage-status with a projectId query. The badge is added only when
    /// IsOverBudget is set. Stages are drawn only when OverallPercent has a value, and a spend line
    /// always closes the card.
    /// </summary>
    private View ProjectCard(OngoingProjectDto p)
    {
        var name = Link($"{p.ProjectNo} - {p.Project}", $"/contracting/stage-status?projectId={p.ProjectId}");
        name.FontAttributes = FontAttributes.Bold;
        // Link underlines by default; the name drops the underline and turns bold so it reads as a
        // title.
        name.TextDecorations = TextDecorations.None;
        ToolTipProperties.SetText(name, "Update the stage status of this project");

        var title = new HorizontalStackLayout { Spacing = 8, Children = { name } };
        if (p.IsOverBudget)
            title.Add(new Border
            {
                BackgroundColor = BestTheme.Danger,
                StrokeThickness = 0,
                Padding = new Thickness(7, 1),
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new RoundRectangle { CornerRadius = 9 },
                Content = new Label { Text = "Over budget", FontSize = 11, TextColor = Colors.White },
            });

        var inner = new VerticalStackLayout { Spacing = 6 };
        inner.Add(title);
        inner.Add(Muted(p.Customer, 12));

        // A null OverallPercent selects the message branch, and Stages is then not read at all.
        if (p.OverallPercent is { } percent)
        {
            inner.Add(Bar(percent));
            var stages = new FlexLayout { Wrap = FlexWrap.Wrap };
            foreach (var stage in p.Stages)
                stages.Add(Chip(stage));
            inner.Add(stages);
        }
        else
        {
            inner.Add(Muted("No stages defined yet - add them in the project's Stages panel.", 12));
        }

        // The Allocated above 0 test guards the division. For example, allocated 200000 and spent
        // 150000 give "(75%)", while spent 250000 gives "(125%)", since the ratio is not capped.
        // Zero or a negative allocation shows only the spent amount.
        inner.Add(Muted(p.Allocated > 0
            ? $"Allocated {Values.Money(p.Allocated)}   Spent {Values.Money(p.Spent)} ({p.Spent / p.Allocated * 100:0}%)"
            : $"Spent {Values.Money(p.Spent)}", 12));

        return new Border { Style = BestTheme.CardStyle, Padding = new Thickness(14, 12), Content = inner };
    }

    /// <summary>
    /// Draws a proportional fill with the percentage beside it. For example, 37.5 gives a fill of
    /// 0.375, with star columns of 0.375 and 0.625 and the text "37.5%".
    /// </summary>
    private static View Bar(decimal percent)
    {
        // Two columns, never a fraction that is zero or negative (that hides the whole bar).
        var fill = (double)Math.Clamp(percent, 0, 100) / 100;
        var track = new Grid
        {
            HeightRequest = 8,
            BackgroundColor = BestTheme.PrimaryLight,
            VerticalOptions = LayoutOptions.Center,
            ColumnDefinitions = { new ColumnDefinition(new GridLength(Math.Max(fill, 0.0001), GridUnitType.Star)), new ColumnDefinition(new GridLength(Math.Max(1 - fill, 0.0001), GridUnitType.Star)) },
        };
        // Only column 0 holds the BoxView, so column 1 shows the PrimaryLight track background as
        // the unfilled part.
        track.Add(new BoxView { Color = BestTheme.Primary, HeightRequest = 8 }, 0, 0);

        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        row.Add(new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 4 }, Content = track, VerticalOptions = LayoutOptions.Center }, 0, 0);
        // The text uses the unclamped value, so 120 shows "120%" over a full bar, with the second
        // column at 0.0001.
        row.Add(new Label { Text = $"{percent:0.#}%", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong }, 1, 0);
        ToolTipProperties.SetText(row, $"{percent:0.#}% complete (weighted by allocated funds)");
        return row;
    }

    /// <summary>
    /// Picks colours from three known status strings, and any other value, NotStarted included,
    /// falls to the default colours. The current stage gets a Primary border of width 2 and a bold
    /// name.
    /// </summary>
    private static View Chip(StageChipDto s)
    {
        Color back, border, fore;
        switch (s.Status)
        {
            case "Completed": back = Color.FromRgba(25, 135, 84, 41); border = Color.FromRgba(25, 135, 84, 115); fore = Color.FromArgb("#146C43"); break;
            case "InProgress": back = BestTheme.PrimaryLight; border = BestTheme.Primary.WithAlpha(0.5f); fore = BestTheme.PrimaryDark; break;
            case "OnHold": back = Color.FromRgba(255, 193, 7, 56); border = Color.FromRgba(204, 154, 0, 153); fore = Color.FromArgb("#7A5B00"); break;
            default: back = Color.FromRgba(108, 117, 125, 31); border = Color.FromRgba(108, 117, 125, 89); fore = Color.FromArgb("#565E64"); break;
        }

        // NotStarted has no colour case of its own but does get a spaced label; an unknown status
        // is shown exactly as received.
        var label = s.Status switch
        {
            "InProgress" => "In progress",
            "OnHold" => "On hold",
            "NotStarted" => "Not started",
            _ => s.Status,
        };

        var chip = new Border
        {
            BackgroundColor = back,
            Stroke = s.IsCurrent ? BestTheme.Primary : border,
            StrokeThickness = s.IsCurrent ? 2 : 1,
            Padding = new Thickness(8, 2),
            Margin = new Thickness(0, 0, 6, 6),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = new Label
            {
                FontSize = 11,
                TextColor = fore,
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span { Text = s.Name + " ", FontAttributes = s.IsCurrent ? FontAttributes.Bold : FontAttributes.None },
                        new Span { Text = $"{s.Percent:0.#}%", FontAttributes = FontAttributes.Bold },
                    },
                },
            },
        };
        // The tooltip repeats the name and percent with the readable status, which the chip itself
        // does not show.
        ToolTipProperties.SetText(chip, $"{s.Name}: {label}, {s.Percent:0.#}%");
        return chip;
    }

    private static View Head(string title, string note)
    {
        var heading = new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center };
        // Middle truncation keeps both the start and the end of a long note visible.
        var legend = new Label { Text = note, FontSize = 12, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.MiddleTruncation };

        // Windows = landscape: same row. Tablet/phone = portrait: title over its note, so a date range
        // can't push the page wider than the screen.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
            return new VerticalStackLayout { Spacing = 2, Children = { heading, legend } };

        return new HorizontalStackLayout { Spacing = 10, Children = { heading, legend } };
    }

    /// <summary>
    /// Returns an underlined label in the primary colour whose tap sends route to open; ProjectCard
    /// restyles the one it gets.
    /// </summary>
    private Label Link(string text, string route) => new Label
    {
        Text = text,
        FontSize = 13,
        TextColor = BestTheme.Primary,
        TextDecorations = TextDecorations.Underline,
        VerticalOptions = LayoutOptions.Center,
        GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => open(route)) } },
    };

    /// <summary>
    /// A muted label whose size is set by the caller; it is used for notes, empty states and the
    /// error message.
    /// </summary>
    private static Label Muted(string text, double size) => new Label { Text = text, FontSize = size, TextColor = BestTheme.TextMuted, VerticalOptions = LayoutOptions.Center };
}
