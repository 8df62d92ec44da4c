using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// A data entry form drawn from an <see cref="EntityDef"/>.
///
/// The fields flow in a wrapping grid whose spans are fitted to the width of the form.
/// </summary>
public sealed partial class EntityForm : ContentView
{
    private readonly SessionService session;
    private readonly EntityDef def;
    private readonly List<FieldEditor> editors = new();
    private readonly Dictionary<FieldEditor, string> problems = new();
    private readonly Border summary;
    private readonly FlexLayout summaryItems;
    private string? linesProblem;
    private readonly ILinesEditor? lines;
    private readonly Label banner;
    private readonly Label note;
    private readonly Button save;
    private readonly ActivityIndicator busy;
    private bool loaded;
    private readonly DraftStore drafts;
    private readonly TypeaheadComboBox draftPicker;
    private readonly HorizontalStackLayout draftChoices;
    private string? loadedDraftId;
    private string currentSerial = string.Empty;
    private bool fillingDrafts;
    private int? id;
    private string snapshot = string.Empty;
    private double lastSpanWidth;
    private JsonObject? current;
    private readonly VerticalStackLayout panels = new() { Spacing = 10, Padding = new Thickness(14, 4) };
    private readonly JsonObject extras = new();
    private readonly VerticalStackLayout related = new() { Spacing = 8, Padding = new Thickness(14, 4, 14, 12) };
    private int quiet;
    private int previewTicket;

    /// <summary>
    /// When set, Reset on an existing record with nothing changed turns the form into a new
    /// record instead of fetching the record again.
    /// </summary>
    public bool ResetClearsToNew { get; init; }

    /// <summary>Raised when the form opens some other record by its serial number.</summary>
    public event Action<int>? RecordOpened;

    /// <summary>Tells the page, with a message, that something was saved.</summary>
    public event Action<string>? Saved;

    /// <summary>
    /// Fired when a new record is saved, with the id and serial the server gave it.
    /// </summary>
    public event Action<int, string>? SavedNew;

    /// <summary>The record being edited, or <see langword="null"/> for a new one.</summary>
    public int? RecordId => id;

    public EntityForm(SessionService session, EntityDef def, int? id)
    {
        this.session = session;
        this.def = def;
        this.id = id;

        banner = new Label
        {
            IsVisible = false, Padding = new Thickness(12, 8), FontSize = 13,
            TextColor = Colors.White, BackgroundColor = BestTheme.Danger,
        };
        note = new Label { IsVisible = false, FontSize = 12, Padding = new Thickness(14, 8, 14, 0) };
        summaryItems = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        summary = new Border
        {
            IsVisible = false, Stroke = BestTheme.Danger, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
            BackgroundColor = Color.FromArgb("#FDECEE"), Padding = new Thickness(12, 4),
            Margin = new Thickness(14, 8, 14, 0), Content = summaryItems,
        };
        busy = new ActivityIndicator { IsVisible = false, IsRunning = false, Color = BestTheme.Primary, HeightRequest = 24 };
        drafts = new DraftStore(session);
        draftPicker = new TypeaheadComboBox { Placeholder = "Drafts - pick one to load", WidthRequest = 380 };
        draftChoices = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };

        var form = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            AlignItems = FlexAlignItems.Start,
            Padding = new Thickness(8, 8, 8, 4),
        };
        form.SizeChanged += (_, _) => ApplySpans(form);

        // Super-admin-only fields are never built for anyone else, so they are neither read, saved
        // nor checked.
        foreach (var field in def.Fields.Where(f => !f.SuperAdminOnly || session.IsSuperAdmin))
        {
            var editor = FieldEditors.Build(field);
            editors.Add(editor);
            editor.View.Margin = new Thickness(6, 4);
            form.Add(editor.View);
            // Every change applies visibility, schedules a preview and runs the rules, but the
            // host hears of it only when the change was not made by the form itself, which holds
            // quiet above zero while it writes.
            editor.Changed += () =>
            {
                OnEditorChanged(editor);
                PreviewSoon();
                _ = RunRulesAsync(editor.Field.Name, def.Rules);
                if (quiet == 0) FieldChanged?.Invoke(editor.Field.Name);
            };
            editor.Blurred += () => OnEditorBlurred(editor);
            editor.OpenRequested += typed => _ = OpenBySerialAsync(editor, typed);
        }

        // Runs after every editor exists, since both ends of a pair are looked up among the
        // editors.
        LinkDatePairs();

        if (def.HasLines)
        {
            lines = def.LinesKind == LinesKind.Document
                ? new LinesEditor(def.LinesWord)
                : new VoucherLinesEditor(session, def.LinesKind == LinesKind.VoucherDebitCredit);
            lines.LinesChanged += PreviewSoon;
            ((View)lines).Margin = new Thickness(6, 4);
            form.Add((View)lines);
        }

        save = new Button
        {
            Text = id is null ? "Save" : "Update",
            HeightRequest = 38, MinimumWidthRequest = 120, CornerRadius = 6,
            BackgroundColor = BestTheme.Primary, TextColor = Colors.White,
            Command = new Command(async () => await SaveAsync()),
        };
        var reset = new Button
        {
            Text = "Reset",
            HeightRequest = 38, MinimumWidthRequest = 120, CornerRadius = 6,
            BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1,
            Command = new Command(async () => await ResetAsync()),
        };
        var bar = new HorizontalStackLayout { Spacing = 10, Padding = new Thickness(14, 6, 14, 12) };
        bar.Children.Add(save);
        bar.Children.Add(reset);

        foreach (var action in def.Actions)
        {
            var button = new Button
            {
                Text = action.Text, HeightRequest = 38, CornerRadius = 6, Padding = new Thickness(14, 0),
                BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1,
            };
            ToolTipProperties.SetText(button, action.Tip);
            button.Command = new Command(async () => await RunRulesAsync(null, action.Run));
            bar.Children.Add(button);
        }

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var header = new VerticalStackLayout { Children = { DraftBar(), banner, summary, busy, note } };

        // The entry fields, the host's panels and the related records scroll together.
        var content = new VerticalStackLayout { Children = { form, panels, related } };
        grid.Add(header, 0, 0);
        grid.Add(new ScrollView { Content = content }, 0, 1);
        grid.Add(bar, 0, 2);

        Content = grid;
        // Enter moves through the fields of the grid and ends on the save button.
        EnterKeyNavigation.Attach(form, save);
        ApplyVisibility();
    }

    private static int Span(Field field)
    {
        // An Info field can ask for the width of another kind by naming it in its hint; a hint
        // that doesn't parse as a kind leaves it sized as Info.
        var kind = field.Kind == FieldKind.Info && Enum.TryParse(field.Hint, out FieldKind asked)
            ? asked
            : field.Kind;

        // Spans are in twelfths of a row: a multiline field takes a whole row, a lookup five, and
        // most small fields three, so four of them fit side by side.
        return kind switch
        {
            FieldKind.Multiline => 12,
            FieldKind.Lookup => 5,
            FieldKind.Email or FieldKind.Bool => 4,
            FieldKind.Text => field.Name == "serialNumber" ? 3 : 4,
            _ => 3,
        };
    }

    private void ApplySpans(FlexLayout form)
    {
        // SizeChanged fires often and with the same width; refitting only on a change of at least
        // one unit avoids relaying out every field, and a zero width means the form hasn't been
        // measured yet.
        if (form.Width <= 0 || Math.Abs(form.Width - lastSpanWidth) < 1) return;
        lastSpanWidth = form.Width;
        // Spans are fitted to the width inside the padding, so with a form 816 wide and 8 each
        // side they share 800.
        var usable = form.Width - form.Padding.HorizontalThickness;

        foreach (var editor in editors)
        {
            FluidForm.Fit(form, editor.View, FluidForm.SpanFor(usable, Span(editor.Field)));
        }

        // The lines editor always takes the full row.
        if (lines is not null) FluidForm.Fit(form, (View)lines, 12);
    }

    /// <summary>
    /// True once anything on the form has been typed into, so leaving without keeping it means
    /// losing something that can't be put back. Nothing counts until the form has been loaded.
    /// </summary>
    public bool HasUnsavedWork => loaded && ReadSnapshot() != snapshot;

    private View DraftBar()
    {
        Button Small(string text, string tip, Action click)
        {
            var button = new Button
            {
                Text = text, FontSize = 12, HeightRequest = 30, Padding = new Thickness(12, 0), CornerRadius = 4,
                BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1,
                Command = new Command(click),
            };
            return TipExtensions.Tip(button, tip);
        }

        // A combo box that filters as you type.
        draftPicker.DisplayText = item => ((FormDraftItem)item).Label;
        draftPicker.SelectionChanged += async (_, _) =>
        {
            // Refilling the list sets the selection itself; without this guard that would load a
            // draft again.
            if (fillingDrafts) return;
            if (draftPicker.SelectedItem is FormDraftItem picked) await LoadDraftAsync(picked);
        };

        var discard = Small("Discard", "Delete the draft that is loaded", () =>
        {
            if (loadedDraftId is not null)
            {
                // Only the loaded draft is deleted; with none loaded the button does nothing.
                drafts.Delete(def.Key, loadedDraftId);
                loadedDraftId = null;
                RefreshDrafts();
            }
        });
        var clearAll = Small("Clear all", "Delete every draft kept on this screen", async () =>
        {
            var count = drafts.List(def.Key).Count;
            var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            // With no page to ask on, nothing is deleted.
            if (page is not null && await page.DisplayAlertAsync("Clear all drafts",
                    $"Delete all {count} draft(s) kept on this screen? This can't be undone.", "Delete", "Cancel"))
            {
                drafts.Clear(def.Key);
                loadedDraftId = null;
                RefreshDrafts();
            }
        });

        draftChoices.Add(draftPicker);
        draftChoices.Add(discard);
        draftChoices.Add(clearAll);

        var keep = Small("Save draft", "Keep what's typed here as a draft - also done automatically when you leave the page",
            () => KeepDraft(announce: true));
        keep.HorizontalOptions = LayoutOptions.End;

        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(14, 8, 14, 0) };
        grid.Add(draftChoices, 0, 0);
        grid.Add(keep, 1, 0);

        RefreshDrafts();
        return grid;
    }

    private void RefreshDrafts()
    {
        var list = drafts.List(def.Key);
        fillingDrafts = true;
        // The flag stays set for the whole refill, so setting Items and SelectedItem doesn't load
        // a draft.
        draftPicker.Items = list.Cast<object>().ToList();
        draftPicker.Placeholder = $"Drafts ({list.Count}) - pick one to load";
        // Keeps the loaded draft selected, or clears the selection when none is loaded or it is
        // gone.
        draftPicker.SelectedItem = list.FirstOrDefault(d => d.Id == loadedDraftId);
        fillingDrafts = false;
        draftChoices.IsVisible = list.Count > 0;
    }

    private JsonObject ReadValues()
    {
        var values = new JsonObject();

        foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info))
        {
            // Cloned because a JsonNode can have only one parent and the editor's value may
            // already belong to another tree.
            values[editor.Field.Name] = editor.Read()?.DeepClone();
        }

        if (lines is not null) values["lines"] = lines.ToJson();
        return values;
    }

    /// <summary>A title a draft can be recognised by - the serial and whatever is being typed.</summary>
    private string DraftTitle(JsonObject values)
    {
        var label = id is null ? string.Empty : currentSerial;
        // The first text field with something typed in it names the draft; with none and no serial
        // the title falls back to "New" plus the type.
        var typing = editors.Where(e => e.Field.Kind == FieldKind.Text && values[e.Field.Name] is JsonValue v
            && v.ToString().Length > 0).Select(e => values[e.Field.Name]!.ToString()).FirstOrDefault();

        var title = Values.Join(" ", label, typing);
        return title.Length > 0 ? title : (id is null ? "New " + def.Title.ToLowerInvariant() : def.Title);
    }

    /// <summary>Writes what is on the form to a draft list, so the screen can be left.</summary>
    public bool KeepDraft(bool announce)
    {
        // Leaving the page calls this quietly, and nothing to keep then still counts as success;
        // pressing the button with nothing typed reports it and returns false.
        if (!HasUnsavedWork)
        {
            if (announce) ShowBanner("Nothing to keep as a draft yet.", error: true);
            return !announce;
        }

        var values = ReadValues();
        // Saving with the loaded draft's id writes over that draft rather than adding another.
        loadedDraftId = drafts.Save(def.Key, loadedDraftId, DraftTitle(values), id, values);
        RefreshDrafts();
        if (announce)
        {
            ShowBanner($"Draft kept ({drafts.List(def.Key).Count} on this screen). Pick it from the drafts list any time until you save or discard it.", error: false);
        }
        return true;
    }

    private async Task LoadDraftAsync(FormDraftItem draft)
    {
        // Shows the draft's record, or a blank form, first; the draft's values are then written
        // over it without counting as the user's edits.
        await ShowAsync(draft.RecordId);
        quiet++;
        try
        {
            foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info))
            {
                if (draft.Values.TryGetPropertyValue(editor.Field.Name, out var value)) editor.Write(value?.DeepClone());
            }
            // A draft with no lines array leaves the lines as the shown record had them.
            if (lines is not null && draft.Values["lines"] is JsonArray lineRows) lines.Load(lineRows.DeepClone().AsArray());
        }
        finally { quiet--; }

        PreviewSoon();
        ApplyVisibility();
        // Set after the fields are written, so a later save or discard acts on this draft.
        loadedDraftId = draft.Id;
        RefreshDrafts();
        FocusFirstField();
    }

    /// <summary>Loads the form the first time it is shown, so a record already open isn't fetched twice.</summary>
    public async Task EnsureLoadedAsync()
    {
        if (loaded) return;
        // Set before loading so a second call during the fetch doesn't start another.
        loaded = true;
        await LoadAsync();
    }

    /// <summary>Shows a different record, or a blank form for a new one.</summary>
    public async Task ShowAsync(int? recordId)
    {
        id = recordId;
        SetSaveText();
        HideBanner();
        note.IsVisible = false;
        ClearProblems();
        // The first show goes through the full load, which fetches lookups and the record once.
        if (!loaded) { await EnsureLoadedAsync(); return; }
        if (recordId is { } existing)
        {
            Busy(true);
            try
            {
                await LoadLookupsAsync();
                var record = await session.Data.GetAsync(def.Key, existing);
                if (record is not null) Fill(record);
            }
            catch (ApiException ex) when (!ex.IsSignedOut) { ShowBanner(ex.FullMessage, error: true); }
            catch (ApiException) { }
            finally { Busy(false); }
        }
        else await ClearAsync();
    }

    private void SetSaveText() => save.Text = id is null ? "Save" : "Update";

    private async Task ClearAsync()
    {
        quiet++;
        try
        {
            ClearCore();
        }
        finally
        {
            quiet--;
        }

        // Rules and the host's panels run once for the blank form, after the quiet writes are
        // done; what the rules fill in counts among the blank form's starting values.
        var rules = RunRulesAsync(null, def.Rules);
        FieldChanged?.Invoke(null);
        await rules;
        snapshot = ReadSnapshot();
    }

    private void ClearCore()
    {
        current = null;
        extras.Clear();
        related.Clear();

        foreach (var editor in editors)
        {
            editor.Write(null);
        }

        if (def.LinesKind == LinesKind.Document)
        {
            // A simple lines editor starts with one section header and one empty line, so there is
            // a line to type into.
            lines?.Load(new JsonArray
            {
                new JsonObject { ["isSectionHeader"] = true, ["description"] = "" },
                new JsonObject { ["description"] = "" },
            });
        }
        else
        {
            lines?.Load(null);
        }

        ApplyVisibility();
        LockForEditing(false);
        // Taken after the blank values are written, so a fresh form doesn't count as unsaved work.
        snapshot = ReadSnapshot();
        FocusFirstField();
    }

    private string ReadSnapshot()
    {
        var entries = editors.Where(e => e.Field.Kind != FieldKind.Info)
            .Select(e => e.Read()?.ToJsonString() ?? string.Empty);
        // Info fields are left out, so values the server computes never count as unsaved work.
        return string.Join("|", entries) + "|" + (lines?.ToJson().ToJsonString() ?? string.Empty);
    }

    private async Task LoadAsync()
    {
        Busy(true);

        try
        {
            await LoadLookupsAsync();

            if (id is { } existing)
            {
                var record = await session.Data.GetAsync(def.Key, existing);
                if (record is not null) Fill(record);
            }
            // A blank form's starting values, with what its rules fill in as after a Reset, so an
            // untouched one has no unsaved work.
            else
            {
                await RunRulesAsync(null, def.Rules);
                snapshot = ReadSnapshot();
            }
        }
        catch (ApiException ex) when (!ex.IsSignedOut) { ShowBanner(ex.FullMessage, error: true); }
        catch (ApiException) { }
        finally { Busy(false); }
    }

    public async Task ResetAsync()
    {
        HideBanner();
        ClearProblems();

        if (id is { } existing)
        {
            // Reset on an unchanged record with ResetClearsToNew set starts a new record; with
            // changes it fetches the record again and drops them.
            if (ResetClearsToNew && ReadSnapshot() == snapshot)
            {
                id = null;
                SetSaveText();
                await ClearAsync();
                note.IsVisible = false;
                return;
            }

            try
            {
                var record = await session.Data.GetAsync(def.Key, existing);
                if (record is not null) Fill(record);
            }
            catch (ApiException ex) when (!ex.IsSignedOut) { ShowBanner(ex.FullMessage, error: true); }
            catch (ApiException) { }
        }
        else
        {
            await ClearAsync();
        }
    }

    /// <summary>
    /// Fills the form without the edits counting as the user's own.
    /// </summary>
    private void Fill(JsonObject record)
    {
        quiet++;
        try
        {
            FillCore(record);
        }
        finally
        {
            quiet--;
        }
    }

    /// <summary>Asks the host to open another form with these values already in it.</summary>
    public event Action<string, JsonObject>? OpenOther;

    /// <summary>
    /// Starts a new record on this form with these values already in it.
    /// </summary>
    public async Task StartNewWithAsync(JsonObject values)
    {
        await ShowAsync(null);

        quiet++;
        try
        {
            foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info))
            {
                if (values.TryGetPropertyValue(editor.Field.Name, out var value)) editor.Write(value?.DeepClone());
            }
        }
        finally
        {
            quiet--;
        }

        // Reload the lookups so their choices match the values just written.
        foreach (var editor in editors.Where(e => e.Field.Kind == FieldKind.Lookup))
        {
            // Run one at a time, after the quiet writes, so each lookup sees the values just
            // written when it filters.
            await ReloadLookupAsync(editor);
        }

        ApplyVisibility();
        PreviewSoon();
    }

    /// <summary>Fired when a field's value changes. Argument is the field name - the host's extra
    /// panels respond to the ones they own, so adding one is not a change to this class.</summary>
    public event Action<string>? FieldChanged;

    /// <summary>Puts a panel of the host's own below the grid and lines, before the related
    /// records.</summary>
    public void AddPanel(View panel)
    {
        panels.Add(panel);
    }

    /// <summary>The value of a field on the form, or of a loaded field that isn't on it.</summary>
    public JsonNode? Value(string name)
    {
        var editor = editors.FirstOrDefault(e => e.Field.Name == name);
        // A field not on the form falls back to the loaded record, so a value the server sent but
        // the form doesn't show can still be read.
        return editor is not null ? editor.Read() : current?[name];
    }

    /// <summary>The loaded record, for a panel that completes a record from another one.</summary>
    public JsonObject? LoadedRecord => current;

    /// <summary>Writes a value into a field.</summary>
    public void SetValue(string name, JsonNode? value)
    {
        var editor = editors.FirstOrDefault(e => e.Field.Name == name);
        if (editor is null) return;

        quiet++;
        try { editor.Write(value?.DeepClone()); }
        finally { quiet--; }

        ApplyVisibility();
        PreviewSoon();
    }

    /// <summary>Values that belong to the record the page works with but that the form does not
    /// show. They are sent back with a save, so it does not wipe what they held.</summary>
    public void SetExtra(string name, JsonNode? value)
    {
        // Cloned so the caller's node can stay in its own tree.
        extras[name] = value?.DeepClone();
        PreviewSoon();
    }

    /// <summary>Lists the records related to the one being edited, each in a panel that folds
    /// open.</summary>
    private async Task ShowRelatedAsync()
    {
        related.Clear();
        // Nothing to list for a new record or a type without related lists.
        if (current is not { } record || def.Related.Count == 0) return;

        var cache = new Dictionary<string, Dictionary<int, JsonObject>>();
        // Loaded before the lists are built, so a match can find these areas in the cache.
        foreach (var area in new[] { "projects", "customers", "suppliers", "proposals", "invoices", "purchase-bills" })
        {
            await Records(area);
        }

        async Task<Dictionary<int, JsonObject>> Records(string resource)
        {
            if (cache.TryGetValue(resource, out var found)) return found;
            found = (await session.Data.AllAsync(resource))
                .Where(r => Values.Int(r, "id") is not null)
                .GroupBy(r => Values.Int(r, "id")!.Value).ToDictionary(g => g.Key, g => g.First());
            cache[resource] = found;
            return found;
        }

        foreach (var list in def.Related)
        {
            var rows = (await Records(list.Resource)).Values
                .Where(item => list.Match(record, item, (r, recordId) =>
                    cache.TryGetValue(r, out var all) && all.TryGetValue(recordId, out var row) ? row : null))
                .OrderByDescending(item => Values.Text(item, list.DateField))
                .ToList();

            related.Add(RelatedPanel(list, rows));
        }
    }

    private View RelatedPanel(RelatedList list, IReadOnlyList<JsonObject> rows)
    {
        // With no rows the total is zero and the heading shows only the count.
        var total = rows.Sum(r => Values.Number(r, list.AmountField));

        static Label Cell(string text, bool right, bool bold)
        {
            var label = new Label
            {
                Text = text, FontSize = 12, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation,
                FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
                TextColor = bold ? BestTheme.TextMuted : BestTheme.TextStrong,
                HorizontalTextAlignment = right ? TextAlignment.End : TextAlignment.Start,
            };
            ToolTipProperties.SetText(label, text);
            return label;
        }

        var arrow = new Label { Text = "\uE76C", FontFamily = Controls.RoundButton.IconFont, FontSize = 11, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center };
        var heading = new Label
        {
            Text = rows.Count == 0 ? $"{list.Title} (0)" : $"{list.Title} ({rows.Count}) - {Values.Money(total)}",
            FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center,
        };

        var table = new VerticalStackLayout { Spacing = 0, IsVisible = false };
        var heads = new Grid { ColumnSpacing = 8, Padding = new Thickness(6, 4), BackgroundColor = BestTheme.PrimaryLight };
        foreach (var column in list.Columns) heads.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(column.Width)));
        for (var i = 0; i < list.Columns.Count; i++) heads.Add(Cell(list.Columns[i].Header, list.Columns[i].Right, true), i, 0);
        table.Add(heads);

        if (rows.Count == 0)
            table.Add(new Label { Text = "None yet.", FontSize = 13, TextColor = BestTheme.TextMuted, Padding = new Thickness(6, 6) });

        foreach (var row in rows)
        {
            var cells = new Grid { ColumnSpacing = 8, Padding = new Thickness(6, 4) };
            foreach (var column in list.Columns) cells.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(column.Width)));
            for (var i = 0; i < list.Columns.Count; i++) cells.Add(Cell(list.Columns[i].Value(row), list.Columns[i].Right, false), i, 0);
            table.Add(cells);
            table.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#F0F1F3") });
        }

        var headerRow = new HorizontalStackLayout { Spacing = 8, Children = { arrow, heading } };
        headerRow.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                table.IsVisible = !table.IsVisible;
                // The arrow glyph follows whether the table is open.
                arrow.Text = table.IsVisible ? "\uE70D" : "\uE76C";
            }),
        });

        return new Border
        {
            Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(10, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children = { headerRow, new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = table } },
            },
        };
    }

    /// <summary>
    /// The pairs of fields that make a date range - the end and the start it is measured from.
    /// Names are shared across modules; a record type that lacks either simply doesn't get the link.
    /// </summary>
    private static readonly (string To, string From)[] DatePairs =
    [
        ("toDate", "fromDate"), ("dateTo", "dateFrom"), ("periodEnd", "periodStart"),
        ("endDate", "startDate"), ("plannedEnd", "plannedStart"), ("actualEnd", "actualStart"),
        ("finishDate", "startDate"), ("dueDate", "periodStart"),
    ];

    private void FillCore(JsonObject record)
    {
        current = record;
        extras.Clear();
        currentSerial = Values.Text(record, "serialNumber");

        foreach (var editor in editors)
        {
            // A field missing from the record is cleared rather than left holding the last
            // record's value.
            editor.Write(record.TryGetPropertyValue(editor.Field.Name, out var value) ? value : null);
        }

        lines?.Load(record["lines"] as JsonArray);

        ApplyVisibility();
        // Taken after the lines are loaded and visibility applied, so a record just opened has no
        // unsaved work.
        snapshot = ReadSnapshot();
        ShowSyncNote(record);
        LockForEditing(true);

        // Rules and related records run on the next dispatcher turn, after this fill has returned
        // and quiet has dropped back.
        _ = Dispatcher.Dispatch(async () => await RunRulesAsync(string.Empty, def.Rules));
        _ = Dispatcher.Dispatch(async () => await ShowRelatedAsync());
        // An empty name tells the host's panels that the whole record changed.
        FieldChanged?.Invoke(string.Empty);
    }

    /// <summary>
    /// Tells the user when the record is waiting to sync, was refused by the server, changed there,
    /// or carries a provisional reference.
    /// </summary>
    private void ShowSyncNote(JsonObject record)
    {
        var state = record["_sync"]?.GetValue<string?>();
        var reference = Values.Text(record, "serialNumber");
        var provisional = Offline.ClientReference.Parse(reference)?.Describe();
        var lines = new List<string>();

        // Only one sync state is reported; an unknown state adds nothing.
        if (state == "pending") lines.Add("Waiting to sync - this is on the phone only until the server is reached.");
        else if (state == "failed") lines.Add("Draft - the server did not accept this: " + Values.Text(record, "_error")
            + " Correct it and save again; it is sent straight away.");
        else if (state == "conflict") lines.Add("This record changed on the server after you last saw it. Review it from the sync line above.");

        if (provisional is not null) lines.Add("Reference " + reference + " (" + provisional + "). The server gives it its own serial when it arrives.");

        note.Text = string.Join(Environment.NewLine, lines);
        note.IsVisible = lines.Count > 0;
        note.TextColor = state is "failed" or "conflict" ? BestTheme.Danger : BestTheme.TextMuted;
    }

    private async Task LoadLookupsAsync()
    {
        foreach (var editor in editors.Where(e => e.Field.Kind == FieldKind.Lookup))
        {
            await ReloadLookupAsync(editor);
        }
    }

    private async Task ReloadLookupAsync(FieldEditor editor)
    {
        var field = editor.Field;

        // A source list the definition built itself, where there is no lookup resource to ask for it.
        if (field.LoadItems is { } custom)
        {
            // A custom source reads other fields through the form and fetches from the server
            // itself; if the server refuses, the lookup is left empty instead of failing.
            try { editor.SetItems?.Invoke(await custom(name => editors.FirstOrDefault(e => e.Field.Name == name)?.Read(), path => session.Api.GetJsonAsync(path))); }
            catch (ApiException) { editor.SetItems?.Invoke(Array.Empty<LookupItem>()); }
            return;
        }

        // Throws if the named parent field is not an editor on the form. With no usable parent
        // value, nothing is filtered by it.
        int? depends = field.DependsOn is not null && editors.First(e => e.Field.Name == field.DependsOn).Read() is JsonValue p && p.TryGetValue<int>(out var pv) ? pv : null;
        var display = field.LookupDisplay ?? (o => Values.Text(o, "name"));

        var chosen = editor.Read() is JsonValue c && c.TryGetValue<int>(out var cv) ? cv : (int?)null;

        var items = (await session.Data.AllAsync(field.LookupResource))
            .Where(r => !((r["isActive"] as JsonValue)?.TryGetValue<bool>(out var active) == true && !active) || Values.Int(r, "id") == chosen)
            .Where(r => field.DependsOn is null || depends is null || Values.Int(r, field.DependsOn) == depends)
            .Where(r => field.LookupWhere is null || field.LookupWhere(r) || Values.Int(r, "id") == chosen)
            .Select(r => new LookupItem(Values.Int(r, "id") ?? 0, Values.Text(r, "serialNumber"), display(r)))
            .OrderBy(i => i.Display, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        editor.SetItems?.Invoke(items);
    }

    /// <summary>
    /// Called without awaiting from change handlers; it returns before the timer when there is no
    /// preview path, the form isn't loaded yet, or the session works offline.
    /// </summary>
    private async void PreviewSoon()
    {
        var path = def.PreviewPath;
        if (path is null || !loaded || session.IsWorkingOffline) return;

        // Each call takes a new ticket; after the 400 ms pause and again after the server answers,
        // only the latest ticket goes on, so a burst of keystrokes sends one preview and an older,
        // slower answer never overwrites a newer one.
        var ticket = ++previewTicket;
        await Task.Delay(400);
        if (ticket != previewTicket) return;

        try
        {
            var answer = await session.Api.PreviewAsync(path, CollectValues());
            if (ticket != previewTicket) return;

            // The server works the sheet out as a new record, with nothing received against it; a
            // saved one keeps what its record says was received, and its balance is what the
            // total now leaves of that.
            if (current?["amountReceived"] is JsonValue received && answer.ContainsKey("amountOutstanding"))
            {
                answer["amountReceived"] = received.DeepClone();
                answer["amountOutstanding"] = Values.Number(answer, "totalAmount") - Values.Number(current, "amountReceived");
            }

            // Only info fields and disabled fields take the server's computed values, so a preview
            // never overwrites what the user is typing into an enabled field.
            foreach (var editor in editors.Where(e => (e.Field.Kind == FieldKind.Info || !e.View.IsEnabled) && answer.ContainsKey(e.Field.Name)))
            {
                quiet++;
                try { editor.Write(answer[editor.Field.Name]?.DeepClone()); }
                finally { quiet--; }
                // An info field's write raises no change of its own, so the host's panels hear of
                // the figure here.
                if (editor.Field.Kind == FieldKind.Info) FieldChanged?.Invoke(editor.Field.Name);
            }
        }
        catch (ApiException)
        {
        }
    }

    private JsonObject CollectValues()
    {
        var values = new JsonObject();
        foreach (var (key, node) in extras) values[key] = node?.DeepClone();
        foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info)) values[editor.Field.Name] = editor.Read();
        if (lines is not null) values["lines"] = lines.ToJson();
        return values;
    }

    private void OnEditorChanged(FieldEditor editor)
    {
        ApplyVisibility();

        // Clear any lookup that depends on this one, and reload so the choices are right.
        foreach (var other in editors.Where(e => e.Field.DependsOn == editor.Field.Name && e.Field.Kind == FieldKind.Lookup))
        {
            other.Write(null);
            _ = ReloadLookupAsync(other);
        }
    }

    private void ApplyVisibility()
    {
        foreach (var editor in editors.Where(e => e.Field.VisibleWhenField is not null))
        {
            var trigger = editors.FirstOrDefault(e => e.Field.Name == editor.Field.VisibleWhenField)?.Read();
            // Anything but a true boolean, including a missing trigger, counts as false.
            var state = trigger is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            editor.View.IsVisible = state == editor.Field.VisibleWhenValue;
        }

        lines?.Watch(EnterAndRead);

        foreach (var editor in editors.Where(e => e.Field.VisibleWhen is not null))
        {
            editor.View.IsVisible = editor.Field.VisibleWhen!(EnterAndRead);
        }
    }

    public async Task SaveAsync()
    {
        HideBanner();
        ClearProblems();

        var body = new JsonObject();
        // Extras go in first, so a form field of the same name overrides them.
        foreach (var (key, node) in extras) body[key] = node?.DeepClone();

        foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info))
        {
            body[editor.Field.Name] = editor.Read();
        }

        if (lines is not null) body["lines"] = lines.ToJson();

        // Hidden and info fields are never required; whitespace-only text counts as empty.
        foreach (var editor in editors.Where(e => e.Field.Required && e.View.IsVisible && e.Field.Kind != FieldKind.Info && IsEmpty(e.Read())))
        {
            SetProblem(editor, $"The {editor.Field.Label} field is required.");
        }

        // The server rejects a malformed address, but only once the record is sent - too late for
        // someone mid-typing, who gets a problem listing rather than the field they got wrong.
        foreach (var editor in editors.Where(e => e.Field.Kind == FieldKind.Email && e.View.IsVisible && !problems.ContainsKey(e)))
        {
            SetProblem(editor, EmailProblem(editor));
        }

        if (lines is not null && def.LinesKind == LinesKind.Document
            && !body["lines"]!.AsArray().Any(l => l is JsonObject o && o["isSectionHeader"]?.GetValue<bool>() != true))
        {
            linesProblem = def.Key == "proposals" ? "Add at least one line of work to the proposal." : $"Add at least one line to the {def.Title.ToLowerInvariant()}.";
            lines.SetError(linesProblem);
            RefreshSummary();
        }

        // The description check runs only if the count check passed, so one lines message shows at
        // a time.
        if (linesProblem is null && lines is not null && def.LinesKind == LinesKind.Document
            && body["lines"]!.AsArray().Any(l => l is JsonObject o && string.IsNullOrWhiteSpace(o["description"]?.ToString())))
        {
            linesProblem = "Every line needs a description.";
            lines.SetError(linesProblem);
            RefreshSummary();
        }

        if (problems.Count > 0 || linesProblem is not null)
        {
            // Focus goes to the first field in form order with a problem; a lines-only problem
            // moves no focus.
            if (problems.Count > 0) FocusField(editors.First(problems.ContainsKey));
            return;
        }

        Busy(true);

        try
        {
            // Through the data service, so a dropped connection queues the record instead of
            // losing it - and the server still reports anything it rejects on the way through.
            var outcome = await session.Data.SaveAsync(def.Key, id, body);

            var serial = Values.Text(outcome.Record, "serialNumber");
            var message = !outcome.Queued
                ? $"{def.Title} {serial} {(id is null ? "saved" : "updated")}."
                : $"{def.Title} kept on this phone ({(Offline.ClientReference.IsProvisional(serial) ? "ref " + serial : serial)}) - it will sync when the server is reachable.";

            // A save, queued or not, uses up the loaded draft.
            if (loadedDraftId is not null)
            {
                drafts.Delete(def.Key, loadedDraftId);
                loadedDraftId = null;
                RefreshDrafts();
            }

            Saved?.Invoke(message);

            // A queued save has no server id yet, so SavedNew fires only when the server created
            // the record.
            if (id is null && !outcome.Queued && Values.Int(outcome.Record, "id") is { } created)
            {
                SavedNew?.Invoke(created, serial);
            }
        }
        catch (ApiException ex) when (ex.IsValidation) { ShowProblems(ex); }
        catch (ApiException ex) when (ex.IsConflict) { ShowBanner("This record was changed on the server after you opened it. Go back and open it again to see the latest, then make your change.", error: true); }
        catch (ApiException ex) when (!ex.IsSignedOut) { ShowBanner(ex.FullMessage, error: true); }
        catch (ApiException) { }
        finally { Busy(false); }
    }

    private static bool IsEmpty(JsonNode? value) =>
        value is null || (value is JsonValue v && v.TryGetValue<string>(out var text) && string.IsNullOrWhiteSpace(text));

    /// <summary>Puts the server's complaint against the field it is about, rather than in one block of text.</summary>
    private void ShowProblems(ApiException ex)
    {
        var unmatched = new List<string>();

        foreach (var (name, messages) in ex.Errors)
        {
            var text = string.Join(" ", messages);
            var editor = editors.FirstOrDefault(e => string.Equals(e.Field.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? (name.Equals("projectIdOrZero", StringComparison.OrdinalIgnoreCase) ? editors.FirstOrDefault(e => e.Field.Name == "projectId") : null);

            if (editor is not null) SetProblem(editor, text);

            if (string.Equals(name, "lines", StringComparison.OrdinalIgnoreCase) && lines is not null)
            {
                lines.SetError(text);
                linesProblem = text;
                RefreshSummary();
            }
            else if (editor is null)
            {
                unmatched.Add(text);
            }
        }

        // Messages that belong to no field go in the banner; a validation error without field
        // errors shows its whole message.
        if (unmatched.Count > 0 || ex.Errors.Count == 0)
            ShowBanner(unmatched.Count > 0 ? string.Join(" ", unmatched) : ex.FullMessage, error: true);
    }

    /// <summary>
    /// Records a problem with an editor and keeps the summary in step with it.
    /// An empty message clears the problem.
    /// </summary>
    private void SetProblem(FieldEditor editor, string? message)
    {
        editor.SetError(message);

        // Null or empty clears the field's problem.
        if (string.IsNullOrEmpty(message)) problems.Remove(editor);
        else problems[editor] = message;

        RefreshSummary();
    }

    private void ClearProblems()
    {
        foreach (var editor in editors) editor.SetError(null);
        lines?.SetError(null);
        problems.Clear();
        linesProblem = null;
        RefreshSummary();
    }

    /// <summary>
    /// Redraws the list of what is wrong. Each field's item jumps to the field it refers to.
    /// </summary>
    private void RefreshSummary()
    {
        summaryItems.Clear();

        var first = true;
        void Add(string message, Action focus)
        {
            if (!first)
            {
                summaryItems.Add(new Label { Text = "|", TextColor = BestTheme.Danger, Opacity = 0.5, Margin = new Thickness(8, 0), VerticalOptions = LayoutOptions.Center });
            }

            first = false;

            var item = new Label
            {
                Text = message, TextColor = BestTheme.Danger, FontSize = 13, TextDecorations = TextDecorations.Underline,
                VerticalOptions = LayoutOptions.Center, Padding = new Thickness(0, 3),
            };
            item.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(focus) });
            summaryItems.Add(item);
        }

        foreach (var editor in editors.Where(problems.ContainsKey))
        {
            Add(problems[editor], () => FocusField(editor));
        }

        // The lines item has no field to jump to, so tapping it does nothing.
        if (linesProblem is not null) Add(linesProblem, () => { });

        // The summary shows only when something was added.
        summary.IsVisible = !first;
    }

    /// <summary>
    /// A serial number box that turns into navigation: type a full number and the record opens.
    /// </summary>
    private async Task OpenBySerialAsync(FieldEditor serialBox, string typed)
    {
        serialBox.SetError(null);

        // An empty box, or on a new record a value starting with "auto", is not a number to look
        // up.
        if (typed.Length == 0 || (id is null && typed.StartsWith("auto", StringComparison.OrdinalIgnoreCase)))
        {
            FocusFirstField();
            return;
        }

        // A type with its own series answers to the number by itself - a quotation to Q-0007 as
        // well as QUO-0007, with or without the zeros - because nobody typing one in the top
        // corner should have to reconstruct its prefix.
        var prefix = def.Remote.SerialPrefix;
        var digits = new string(typed.Where(char.IsDigit).ToArray());
        // The digits are padded to four after the type's prefix, so "7" and "q-07" both look for
        // the prefix then 0007; text with no digits is searched as typed, upper-cased.
        var wanted = digits.Length > 0 && int.TryParse(digits, out var forDigits)
            ? $"{prefix}{forDigits:D4}"
            : typed.ToUpperInvariant();

        // One page of up to 50 search results; only an exact serial match, ignoring case, opens.
        var (results, _) = await session.Data.ListAsync(def.Key, 1, 50, wanted);
        var match = results.FirstOrDefault(o => string.Equals(Values.Text(o, "serialNumber"), wanted, StringComparison.OrdinalIgnoreCase));

        if (match is null || Values.Int(match, "id") is not { } foundId)
        {
            serialBox.SetError($"There is no {def.Title.ToLowerInvariant()} {wanted}.");
            return;
        }

        await ShowAsync(foundId);
        // The host hears of the open only after the record is showing.
        RecordOpened?.Invoke(foundId);
        FocusFirstField();
    }

    /// <summary>
    /// Puts the cursor in the first editable field.
    /// </summary>
    public void FocusFirstField()
    {
        var first = editors.FirstOrDefault(e => e.Field.Kind != FieldKind.Info && e.View.IsVisible);
        if (first is null) return;
        // Deferred so the field is focused after the layout has settled.
        Dispatcher.Dispatch(() => FocusField(first));
    }

    private void FocusField(FieldEditor editor)
    {
        var input = editor.View is null ? null : FirstInput(editor.View);
        input?.Focus();
    }

    /// <summary>The first control under an element that takes input, searched depth first.</summary>
    internal static View? FirstInput(IVisualTreeElement element)
    {
        foreach (var child in element.GetVisualChildren())
        {
            // Depth first, so the first input in the tree is the one an editor's label or border
            // comes before.
            if (child is Entry or Editor or Picker or DatePicker or CheckBox) return (View)child;
            if (FirstInput(child) is { } found) return found;
        }

        return null;
    }

    /// <summary>
    /// Wires the two date fields of a range together, so the end date measures itself from the
    /// start date and follows it when the start moves.
    /// </summary>
    private void LinkDatePairs()
    {
        foreach (var (toName, fromName) in DatePairs)
        {
            var to = editors.FirstOrDefault(e => e.Field.Name == toName)?.DateBox;
            var from = editors.FirstOrDefault(e => e.Field.Name == fromName)?.DateBox;
            if (to is null || from is null) continue;

            to.RelativeTo = from.Date;
            // The end date follows the start each time it moves, not only when first linked.
            from.DateChanged += (_, _) => to.RelativeTo = from.Date;
        }
    }

    private static readonly System.Text.RegularExpressions.Regex EmailShape =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Checks an e-mail field the moment the user leaves it - the server only rejects it when
    /// the record is saved, which is too late for someone mid-typing.
    /// </summary>
    private void OnEditorBlurred(FieldEditor editor)
    {
        if (editor.Field.Kind == FieldKind.Email) SetProblem(editor, EmailProblem(editor));
    }

    private static string? EmailProblem(FieldEditor editor)
    {
        if (editor.Read() is not JsonValue value || !value.TryGetValue<string>(out var text))
        {
            return null;
        }

        // A blank address is left to the required check; otherwise only the general shape is
        // checked, after trimming.
        return string.IsNullOrWhiteSpace(text) || EmailShape.IsMatch(text.Trim())
            ? null
            : $"The {editor.Field.Label} field is not a valid e-mail address.";
    }

    private void ShowBanner(string message, bool error)
    {
        banner.Text = message;
        banner.BackgroundColor = error ? BestTheme.Danger : BestTheme.Success;
        banner.IsVisible = true;
    }

    private void HideBanner() => banner.IsVisible = false;

    private void Busy(bool on)
    {
        // The save button is off while busy, so a save or load can't start another save.
        busy.IsVisible = busy.IsRunning = on;
        save.IsEnabled = !on;
    }

    // What the rules can do with the form.

    private JsonNode? Field(string name)
    {
        var editor = editors.FirstOrDefault(e => e.Field.Name == name);
        return editor is not null ? editor.Read() : current?[name];
    }

    private void Enable(string field, bool enabled)
    {
        if (editors.FirstOrDefault(e => e.Field.Name == field) is { } editor) editor.View.IsEnabled = enabled;
    }

    private Task<string?> AskAsync(string title, string text, string? initial = null) =>
        Window?.Page is { } page
            ? page.DisplayPromptAsync(title, text, "OK", "Cancel", initialValue: initial)
            : Task.FromResult<string?>(null);

    private Task<JsonObject> PreviewAsync(string path, JsonObject body) => session.Api.PreviewAsync(path, body);

    /// <summary>Offers a few ways forward and says which was picked - <c>null</c> when they walk away,
    /// which is not the same thing as picking none of them.</summary>
    private async Task<string?> ChooseAsync(string title, IReadOnlyList<string> options)
    {
        if (Window?.Page is not { } page) return null;
        var picked = await page.DisplayActionSheetAsync(title, "Cancel", null, options.ToArray());
        // Cancel and dismissing both give null, which is not the same as an empty answer.
        return picked is null or "Cancel" ? null : picked;
    }

    /// <summary>A read from a server area that is not the record being edited.</summary>
    private Task<JsonNode?> FetchAsync(string path) => session.Api.GetJsonAsync(path);

    /// <summary>
    /// A posted action as JSON rather than as a preview.
    /// </summary>
    private Task<JsonNode?> PostAsync(string path, JsonNode body) => session.Api.PostJsonAsync(path, body);

    /// <summary>
    /// States what happened, the same way a save does.
    /// </summary>
    private void Completed(string message) => Saved?.Invoke(message);

    /// <summary>Asks the host to open another form with these values already in it.</summary>
    private void OpenForm(string route, JsonObject values) => OpenOther?.Invoke(route, values);

    /// <summary>Turns the form into a new record holding these values and, when given, these lines.</summary>
    private void SplitInto(JsonObject values, JsonArray? newLines)
    {
        // The id is cleared first, so the button says Save and the next save creates a record.
        id = null;
        SetSaveText();
        quiet++;
        try
        {
            ClearCore();
            // The serial isn't copied, so the new record gets one of its own.
            foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info && e.Field.Name != "serialNumber"))
            {
                if (values.TryGetPropertyValue(editor.Field.Name, out var value)) editor.Write(value?.DeepClone());
            }
            if (newLines is not null) lines?.Load(newLines);
        }
        finally { quiet--; }

        ApplyVisibility();
        PreviewSoon();
    }

    private void SetField(string name, JsonNode? value)
    {
        if (editors.FirstOrDefault(e => e.Field.Name == name) is not { } editor) return;

        quiet++;
        // Written as given, without the clone the other writers make.
        try { editor.Write(value); }
        finally { quiet--; }

        ApplyVisibility();
        PreviewSoon();
    }

    /// <summary>The lines as they stand, so a conversion copies what was typed rather than what
    /// was last saved.</summary>
    private JsonArray SourceLines() => lines?.ToJson() ?? new JsonArray();

    /// <summary>Replaces the lines without the change counting as the user's own.</summary>
    private void ApplyLines(JsonArray array)
    {
        quiet++;
        try { lines?.Load(array); }
        finally { quiet--; }
        PreviewSoon();
    }

    /// <summary>Every record of a server area, as JSON.</summary>
    private Task<IReadOnlyList<JsonObject>> ReadAll(string resource) => session.Data.AllAsync(resource);

    /// <summary>One record of a server area.</summary>
    private Task<JsonObject?> ReadOne(string resource, int recordId) => session.Data.GetAsync(resource, recordId);

    /// <summary>Asks a yes or no question; false when there is no page to ask on.</summary>
    private Task<bool> AskYesNoAsync(string title, string text, string yes, string no) =>
        Window?.Page is { } page
            ? page.DisplayAlertAsync(title, text, yes, no)
            : Task.FromResult(false);

    /// <summary>Shows a banner on behalf of a rule.</summary>
    private void Banner(string text, bool error) => ShowBanner(text, error);

    /// <summary>The value of a field on the form.</summary>
    private JsonNode? EnterAndRead(string name) => editors.FirstOrDefault(e => e.Field.Name == name)?.Read();
}
