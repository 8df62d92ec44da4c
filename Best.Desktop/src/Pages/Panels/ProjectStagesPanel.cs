/*
 * A collapsible card that edits the stages of the project open in an EntityForm. When the form
 * opens a record, the project id is stored and LoadAsync fetches the stage plan and the stage
 * templates for the project's category. Show turns the returned JSON into Row objects, the budget
 * and the header figures, and Draw builds the table from those rows. The editors write straight
 * into the shared Row objects and set the unsaved flag. SaveAsync sends the whole list in one PUT
 * and passes the returned plan back through Show, so the server's recomputed figures replace the
 * local ones.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Desktop.Pages.Panels;

/// <summary>
/// The stages a project is delivered in. Collapsed by default: a header
/// showing the allocation status; open it and there's the figures, the table
/// and the actions. One save writes the whole plan (names, allocations,
/// dates) and the figures come back recomputed.
/// </summary>
public sealed class ProjectStagesPanel : ContentView
{
    /// <summary>
    /// Ten column widths shared by the header grid and every row grid, so the columns line up. The
    /// order matches the header labels in Draw, from "#" to the unlabelled tools column. Each row
    /// must have exactly this many cells.
    /// </summary>
    private static readonly double[] Widths = [30, 180, 200, 110, 80, 120, 120, 110, 110, 90];

    private readonly SessionService session;
    private readonly EntityForm form;
    /// <summary>
    /// Hidden until the title is tapped, so a closed panel shows only the title and the allocation
    /// badge.
    /// </summary>
    private readonly VerticalStackLayout body = new() { Spacing = 8, IsVisible = false };
    private readonly VerticalStackLayout table = new() { Spacing = 4 };
    private readonly Label figures = new() { FontSize = 13, TextColor = BestTheme.TextStrong };
    private readonly Label untagged = new() { FontSize = 12, TextColor = BestTheme.TextMuted };
    private readonly Label badge = new() { FontSize = 11, TextColor = Colors.White, Padding = new Thickness(7, 1) };
    private readonly Border badgeBox;
    private readonly Label changed = new()
    {
        Text = "Unsaved changes", FontSize = 12, TextColor = BestTheme.Danger,
        IsVisible = false, VerticalOptions = LayoutOptions.Center,
    };
    private readonly TypeaheadComboBox template = new() { Placeholder = "Stage template" };
    private readonly Label message = new() { FontSize = 12, IsVisible = false };
    /// <summary>
    /// The in-memory plan. The editors change these rows in place, and Show replaces the whole list
    /// on load, revert and save.
    /// </summary>
    private readonly List<Row> rows = [];

    /// <summary>
    /// Project funds from the last load or save. Draw uses it for the badge and the gap, and
    /// RowEditor uses it for the percentage column; zero or less counts as no funds.
    /// </summary>
    private decimal budget;
    /// <summary>
    /// Null until a record is bound. While it is null, loading and saving do nothing and adding
    /// from a template only shows a message.
    /// </summary>
    private int? projectId;

    /// <summary>
    /// Raised only after a PUT succeeds and the returned plan has been shown.
    /// </summary>
    public event Action? Saved;

    public ProjectStagesPanel(SessionService session, EntityForm form)
    {
        this.session = session;
        this.form = form;

        badgeBox = new Border
        {
            StrokeThickness = 0, VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
            Content = badge,
        };

        // Template items are always JsonObjects, because both places that fill the list filter
        // with OfType<JsonObject>.
        template.DisplayText = item => $"{((JsonObject)item)["name"]} ({((JsonObject)item)["category"]})";

        Label arrow = new()
        {
            Text = "\uE76C", FontFamily = RoundButton.IconFont, FontSize = 11,
            TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center,
        };
        HorizontalStackLayout title = new()
        {
            Spacing = 8,
            Children =
            {
                arrow,
                new Label
                {
                    Text = "Stages", FontSize = 14, FontAttributes = FontAttributes.Bold,
                    TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center,
                },
                badgeBox,
            },
        };
        // Tapping the title only shows or hides the body and swaps the arrow glyph; it does not
        // reload anything.
        title.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                body.IsVisible = !body.IsVisible;
                arrow.Text = body.IsVisible ? "\uE70D" : "\uE76C";
            }),
        });

        FlexLayout toolbar = new() { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        // The handlers that finish at once return Task.CompletedTask to fit Button's Func<Task>. A
        // stage added by hand starts with Id 0 and empty fields.
        View[] tools =
        [
            Button("Add stage", () => { rows.Add(new Row()); Changed(); return Task.CompletedTask; }),
            new Border
            {
                WidthRequest = 260, Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(6, 0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                Content = template,
            },
            Button("Add from template", AddFromTemplateAsync),
            Button("Save stages", SaveAsync, primary: true),
            Button("Revert", LoadAsync),
            changed,
        ];
        foreach (View tool in tools)
        {
            // A right and bottom margin keeps the items apart, including after the toolbar wraps
            // onto a new line.
            tool.Margin = new Thickness(0, 0, 8, 6);
            toolbar.Add(tool);
        }

        body.Add(figures);
        body.Add(message);
        body.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = table });
        body.Add(untagged);
        body.Add(toolbar);

        Content = new Border
        {
            Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(10, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout { Spacing = 6, Children = { title, body } },
        };
        // Stays hidden until FieldChanged binds a record.
        IsVisible = false;

        // Any other field change is ignored, except "category". That one refreshes only the
        // template list, and only while the body is open and a project is bound.
        form.FieldChanged += async name =>
        {
            // A record opened (an empty name) or a blank form (null) binds the panel to that project, or hides it.
            if (string.IsNullOrEmpty(name)) { projectId = form.RecordId; IsVisible = projectId is not null; await LoadAsync(); return; }
            if (name != "category" || body.IsVisible is false || projectId is null) return;
            try
            {
                // The category value is wrapped as {"c": value} so Values.Text can read it
                // whatever its JSON type. A missing value becomes "", which still sends an empty
                // ?category=. For example, "Roof" becomes {"c":"Roof"} and then ?category=Roof.
                JsonNode? found = await session.Api.GetJsonAsync($"api/v1/stage-templates?category={Uri.EscapeDataString(Values.Text(JsonNode.Parse("{\"c\":" + (form.Value("category")?.ToJsonString() ?? "\"\"") + "}"), "c"))}");
                template.Items = [.. found?.AsArray().OfType<JsonObject>().Cast<object>() ?? []];
            }
            catch (Best.ApiClient.ApiException ex) { Say(ex.FullMessage, error: true); }
        };
    }

    private static Button Button(string text, Func<Task> click, bool primary = false)
    {
        return new()
        {
            Text = text, HeightRequest = 34, CornerRadius = 6, Padding = new Thickness(12, 0), FontSize = 13,
            BackgroundColor = primary ? BestTheme.Primary : Colors.Transparent,
            TextColor = primary ? Colors.White : BestTheme.Primary,
            BorderColor = BestTheme.Primary, BorderWidth = primary ? 0 : 1,
            Command = new Command(async () => await click()),
        };
    }

    /// <summary>
    /// Used for structural edits such as add, move and remove. Typing into a cell sets only the
    /// flag, because Draw rebuilds every Entry and would replace the one being typed in.
    /// </summary>
    private void Changed()
    {
        changed.IsVisible = true;
        Draw();
    }

    private void Draw()
    {
        // Worked example: with a budget of 1000 and allocations of 1200 in total, the gap is 200,
        // giving "Over-allocated" and "Over by 200". With 700 allocated, the gap is -300, giving
        // "Not fully allocated" and "Still to allocate 300". A budget of zero or less is checked
        // first and shows "No funds yet" whatever the gap.
        decimal allocated = rows.Sum(r => r.Allocated);
        decimal gap = allocated - budget;
        (string text, Color colour) status = budget <= 0 ? ("No funds yet", BestTheme.TextMuted)
            : gap > 0 ? ("Over-allocated", BestTheme.Danger)
            : gap < 0 ? ("Not fully allocated", Color.FromArgb("#B07800"))
            : ("Fully allocated", BestTheme.Success);
        badge.Text = status.text;
        badgeBox.BackgroundColor = status.colour;

        string money = $"Allocated to stages  {Values.Money(allocated)}     " +
            (gap > 0 ? $"Over by  {Values.Money(gap)}" : $"Still to allocate  {Values.Money(-gap)}");
        // Show writes a single-line funds summary; this keeps that first line and replaces the
        // money line beneath it on each redraw.
        figures.Text = figures.Text.Split('\n')[0] + "\n" + money;

        // The whole table is rebuilt on every call, so every row editor captures the list index it
        // had at this draw.
        table.Clear();
        table.Add(RowGrid(["#", "Stage", "What it covers", "Allocated", "% of funds",
            "Planned start", "Planned end", "Spent", "Status", ""], header: true));
        for (int index = 0; index < rows.Count; index++)
            table.Add(RowEditor(rows[index], index));
        if (rows.Count == 0)
            table.Add(new Label
            {
                Text = "No stages yet - add them one by one, or from a template.",
                FontSize = 13, TextColor = BestTheme.TextMuted,
            });
    }

    private static Grid NewGrid()
    {
        Grid grid = new() { ColumnSpacing = 6 };
        foreach (double width in Widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(width)));
        return grid;
    }

    private static View RowGrid(string[] cells, bool header)
    {
        Grid grid = NewGrid();
        for (int column = 0; column < cells.Length; column++)
            grid.Add(new Label
            {
                Text = cells[column], FontSize = 12,
                FontAttributes = header ? FontAttributes.Bold : FontAttributes.None,
                TextColor = BestTheme.TextMuted,
            }, column, 0);
        return grid;
    }

    /// <summary>One editable row: the text, amount and date editors, the
    /// read-only figures, and the tools that move the stage up or down or
    /// remove it.</summary>
    private View RowEditor(Row row, int index)
    {
        Grid grid = NewGrid();
        grid.Add(new Label { Text = (index + 1).ToString(), FontSize = 13, VerticalOptions = LayoutOptions.Center }, 0, 0);
        grid.Add(Box(row.Name, "stage name", v => row.Name = v), 1, 0);
        grid.Add(Box(row.Description ?? string.Empty, "what it covers (optional)", v => row.Description = v), 2, 0);
        // A zero amount shows as empty so the "0.00" hint appears. Other amounts use the invariant
        // culture with up to two decimals, so 1500.50 shows as "1500.5".
        grid.Add(Box(row.Allocated == 0 ? string.Empty : row.Allocated.ToString("0.##", CultureInfo.InvariantCulture), "0.00", v =>
        {
            // Text that does not parse, or is negative, is stored as 0 while the entry keeps the
            // typed text. NumberStyles.Number accepts group separators, so "1,500.25" is stored as
            // 1500.25.
            row.Allocated = decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount)
                ? Math.Max(0, amount) : 0;
            changed.IsVisible = true;
        }, right: true), 3, 0);
        // Worked out at draw time, so it does not change while an amount is typed until the next
        // redraw. For example, 250 of 1000 shows "25%".
        grid.Add(new Label
        {
            Text = budget > 0 ? $"{row.Allocated / budget * 100:0.#}%" : "-",
            FontSize = 13, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End,
        }, 4, 0);
        grid.Add(DateCell(row.PlannedStart, d => row.PlannedStart = d), 5, 0);
        // The end date gets a getter rather than a value, so a start date picked after this draw
        // is still used when the end cell takes focus.
        grid.Add(DateCell(row.PlannedEnd, d => row.PlannedEnd = d, () => row.PlannedStart), 6, 0);
        // Spent and OverBudget come only from the server. Rows added locally show 0 and no warning
        // until the plan is saved.
        grid.Add(new Label
        {
            Text = Values.Money(row.Spent) + (row.OverBudget ? "  over budget" : string.Empty),
            FontSize = 12, VerticalOptions = LayoutOptions.Center,
            TextColor = row.OverBudget ? BestTheme.Danger : BestTheme.TextStrong,
            HorizontalTextAlignment = TextAlignment.End,
        }, 7, 0);
        grid.Add(new Label
        {
            Text = $"{Status(row.Status)} {row.Percent:0.#}%",
            FontSize = 12, VerticalOptions = LayoutOptions.Center,
        }, 8, 0);

        // Swaps two rows and redraws, so the numbering and the saved order follow the new list
        // order. The captured indexes are valid because Draw runs after every change to the list's
        // structure.
        void Move(int from, int to)
        {
            (rows[to], rows[from]) = (rows[from], rows[to]);
            Changed();
        }

        // Move up is disabled on the first row and move down on the last. Remove is always enabled
        // and only drops the row locally until Save.
        grid.Add(new HorizontalStackLayout
        {
            Spacing = 2,
            Children =
            {
                Tool("\uE74A", "Move up", index > 0, () => Move(index, index - 1)),
                Tool("\uE74B", "Move down", index < rows.Count - 1, () => Move(index, index + 1)),
                Tool("\uE711", "Remove this stage (its costs are un-tagged, not deleted)", true,
                    () => { rows.RemoveAt(index); Changed(); }),
            },
        }, 9, 0);
        return grid;
    }

    /// <summary>
    /// Readable labels for the three compound status values; any other value is shown as it
    /// arrives.
    /// </summary>
    private static string Status(string value) => value switch
    {
        "InProgress" => "In progress",
        "OnHold" => "On hold",
        "NotStarted" => "Not started",
        _ => value,
    };

    private View Box(string text, string hint, Action<string> changedTo, bool right = false)
    {
        Entry entry = new()
        {
            Text = text, Placeholder = hint, PlaceholderColor = BestTheme.Hint, FontSize = 13,
            TextColor = BestTheme.TextStrong, BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = right ? TextAlignment.End : TextAlignment.Start,
        };
        // Writes back on every keystroke without redrawing, so the figures stay as they were until
        // the next Changed, load or save.
        entry.TextChanged += (_, _) => { changedTo(entry.Text ?? string.Empty); changed.IsVisible = true; };
        return new Border
        {
            Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(4, 0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
            Content = Borderless.NoInnerBorder(entry),
        };
    }

    /// <summary>
    /// No default - a date is either filled or empty.
    /// <paramref name="relativeTo"/> lets an end date open on the stage's own
    /// start when that stage has one.
    /// </summary>
    private View DateCell(DateTime? value, Action<DateTime?> changedTo, Func<DateTime?>? relativeTo = null)
    {
        // The cell starts empty when the row has no date.
        DateBox box = new(false) { Date = value };
        box.DateChanged += (_, _) => { changedTo(box.Date); changed.IsVisible = true; };
        // Snapshot the relative anchor when the cell takes focus.
        if (relativeTo is not null) box.TextBox.Focused += (_, _) => box.RelativeTo = relativeTo();
        return new Border
        {
            Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(4, 0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
            Content = box,
        };
    }

    /// <summary>
    /// A disabled tool is drawn in the hint colour and gets no tap handler, so tapping it does
    /// nothing.
    /// </summary>
    private static Label Tool(string glyph, string tip, bool enabled, Action act)
    {
        Label glyphView = new()
        {
            Text = glyph, FontFamily = RoundButton.IconFont, FontSize = 12,
            Padding = new Thickness(6, 4), VerticalOptions = LayoutOptions.Center,
            TextColor = enabled ? BestTheme.Primary : BestTheme.Hint,
        };
        ToolTipProperties.SetText(glyphView, tip);
        if (enabled) glyphView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(act) });
        return glyphView;
    }

    /// <summary>
    /// Also the Revert action: reloading from the server throws away all unsaved edits, because
    /// Show clears the unsaved flag.
    /// </summary>
    private async Task LoadAsync()
    {
        if (projectId is not int id) return;
        try
        {
            // A response that is not an object is treated as empty: no stages and a budget of
            // whatever Values.Number reads from an empty object.
            Show(await session.Api.GetJsonAsync($"api/v1/projects/{id}/stages") as JsonObject ?? []);
            // The template list, filtered by the project's category.
            JsonNode? value = form.Value("category");
            // The value is cloned because a JsonNode can have only one parent, and this one still
            // belongs to the form.
            JsonObject holder = value is null ? [] : new JsonObject { ["c"] = value.DeepClone() };
            string category = Values.Text(holder, "c");
            // Unlike the FieldChanged refresh, an empty category leaves out the query and asks for
            // the unfiltered list.
            template.Items = [.. (await session.Api.GetJsonAsync("api/v1/stage-templates" + (category.Length > 0 ? "?category=" + Uri.EscapeDataString(category) : string.Empty)) as JsonArray ?? []).OfType<JsonObject>().Cast<object>()];
        }
        catch (Best.ApiClient.ApiException ex) { Say(ex.FullMessage, error: true); }
    }

    /// <summary>
    /// Replaces all local state from one stages payload, the same shape that GET returns and that
    /// SaveAsync reads from the "stages" key.
    /// </summary>
    private void Show(JsonObject data)
    {
        budget = Values.Number(data, "budget");
        rows.Clear();
        // A missing id becomes 0. OverBudget is set only by a JSON true; a missing, false or
        // non-boolean value gives false.
        rows.AddRange((data["stages"] as JsonArray ?? []).OfType<JsonObject>().Select(s => new Row
        {
            Id = Values.Int(s, "id") ?? 0,
            Name = Values.Text(s, "name"),
            Description = Values.Text(s, "description"),
            Allocated = Values.Number(s, "allocated"),
            PlannedStart = Date(s, "plannedStart"),
            PlannedEnd = Date(s, "plannedEnd"),
            Status = Values.Text(s, "status"),
            Percent = Values.Number(s, "percent"),
            Spent = Values.Number(s, "spent"),
            OverBudget = s["overBudget"] is JsonValue v && v.TryGetValue(out bool b) && b,
        }));
        string basis = Values.Text(data, "budgetBasis");
        // This becomes the first line of figures, which Draw keeps when it appends the allocation
        // line.
        figures.Text = "Project funds  " + Values.Money(budget)
            + (basis.Length > 0 ? " (" + basis + ")" : string.Empty)
            + "     Overall progress  "
            + (data["overallPercent"] is JsonValue p && p.TryGetValue(out decimal percent) ? $"{percent:0.#}%" : "-");
        // Untagged expenses and bills are added together, and the line is empty when the sum is
        // zero or less.
        decimal untaggedTotal = Values.Number(data, "untaggedExpenses") + Values.Number(data, "untaggedBills");
        untagged.Text = untaggedTotal > 0
            ? "Not tagged to any stage: " + Values.Money(untaggedTotal) : string.Empty;
        // Cleared before drawing because the rows now match the server exactly.
        changed.IsVisible = false;
        Draw();
    }

    /// <summary>
    /// Gives null for a missing key or a value that does not read as a DateTime.
    /// </summary>
    private static DateTime? Date(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out DateTime date) ? date : null;

    /// <summary>
    /// The server builds the template's stages, given how many rows already exist. They are added
    /// locally with Id 0 and are not stored until Save.
    /// </summary>
    private async Task AddFromTemplateAsync()
    {
        if (template.SelectedItem is not JsonObject picked || projectId is not int id)
        {
            Say("Pick a stage template first.", error: true);
            return;
        }
        // Only a warning: the template is still applied. A later error message in the same call
        // replaces this text.
        if (budget <= 0) Say("The project has no funds yet (no proposal or estimate): the stages "
            + "are added with nothing allocated - fill the amounts in.", error: false);
        try
        {
            JsonArray added = await session.Api.PostJsonAsync(
                $"api/v1/projects/{id}/stages/from-template?templateId={Values.Int(picked, "id")}"
                + $"&existing={rows.Count}", new JsonObject())
                as JsonArray ?? [];
            foreach (JsonObject stage in added.OfType<JsonObject>())
                rows.Add(new Row
                {
                    Name = Values.Text(stage, "name"),
                    Description = Values.Text(stage, "description"),
                    Allocated = Values.Number(stage, "allocated"),
                });
            Changed();
        }
        catch (Best.ApiClient.ApiException ex) { Say(ex.FullMessage, error: true); }
    }

    private async Task SaveAsync()
    {
        if (projectId is not int id) return;
        // Checked before anything is sent; a name of only spaces counts as missing.
        if (rows.FirstOrDefault(r => string.IsNullOrWhiteSpace(r.Name)) is not null)
        {
            Say("Every stage needs a name.", error: true);
            return;
        }
        // The full ordered list is sent, so list order is the stage order and any row left out
        // counts as removed. Dates go as yyyy-MM-dd, and blank descriptions go as null.
        JsonArray stages = new(rows.Select(row => (JsonNode?)new JsonObject
        {
            // New rows go with id 0.
            ["id"] = row.Id,
            ["name"] = row.Name.Trim(),
            ["description"] = string.IsNullOrWhiteSpace(row.Description) ? null : row.Description.Trim(),
            ["allocated"] = row.Allocated,
            ["plannedStart"] = row.PlannedStart?.ToString("yyyy-MM-dd"),
            ["plannedEnd"] = row.PlannedEnd?.ToString("yyyy-MM-dd"),
        }).ToArray());
        try
        {
            // The response holds the recomputed plan under "stages" and the added, updated and
            // removed counts beside it.
            JsonObject o = await session.Api.PutJsonAsync($"api/v1/projects/{id}/stages", stages) as JsonObject ?? [];
            Show(o["stages"] as JsonObject ?? []);
            // A missing count shows as 0.
            Say($"Stages saved - {Values.Int(o, "added") ?? 0} added, {Values.Int(o, "updated") ?? 0} changed, "
                + $"{Values.Int(o, "removed") ?? 0} removed.", error: false);
            Saved?.Invoke();
        }
        catch (Best.ApiClient.ApiException ex) { Say(ex.FullMessage, error: true); }
    }

    /// <summary>
    /// Each message hides itself after six seconds unless a different text has replaced it by then.
    /// If the same text is shown again, the earlier timer hides it early.
    /// </summary>
    private async void Say(string text, bool error)
    {
        message.Text = text;
        message.TextColor = error ? BestTheme.Danger : BestTheme.Success;
        message.IsVisible = true;
        await Task.Delay(6000);
        if (message.Text == text)
        {
            message.IsVisible = false;
        }
    }

    /// <summary>
    /// One stage of the plan. Id stays 0 until a save gives the row a server id through Show, and
    /// Status starts as "NotStarted".
    /// </summary>
    private sealed class Row
    {
        public int Id { get; set; }
        public string? Description { get; set; }
        public decimal Allocated { get; set; }
        public DateTime? PlannedStart { get; set; }
        public DateTime? PlannedEnd { get; set; }
        public decimal Percent { get; set; }
        public decimal Spent { get; set; }
        public bool OverBudget { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = "NotStarted";
    }
}
