/*
 * Shows the page on display as console text and carries out typed commands on it. Each element
 * that can be typed into or tapped is numbered in tree order, and a command addresses it by that
 * number. RunAsync lays the page out first. It renumbers when the page on show differs from the
 * one last numbered, resolves the number to an element, and picks an action by command word and
 * element type. Dialogs from the app, and the host's file picker, open one pending question
 * through AskAsync. The host's reading loop hands its next line to Answer before treating it as a
 * command. The targets list and the numbered page are shared by Show, RunAsync and the rendering
 * methods.
 */
using Microsoft.Maui.Controls.Internals;

namespace DesktopHost;

/// <summary>The window as lines of text, and a person's typed lines as what their hands would do: each
/// field, button, box and link on show gets a number to address it by; dialogs are shown as they open
/// and the next typed line answers them.</summary>
public sealed class Screen
{
    /// <summary>
    /// The text printed by the help command; the host's first message points to it.
    /// </summary>
    public const string Help = """
        show              the screen; [n] marks what can be typed into or tapped
        type <n> <text>   type into field n (its old text is replaced), a time as 14:30
        enter <n>         press Enter in field n
        tap <n>           tap button, link, box, card or row n
        choose <n> <text> choose an item of drop-down n
        back              go back a page
        wait [seconds]    let the app work (default 1 s)
        quit              close the window
        A dialog shows its buttons; type one to answer it (a prompt takes the text, its cancel button cancels).
        """;

    /// <summary>
    /// Index n-1 holds the element shown as [n], filled by Mark while the page is rendered.
    /// </summary>
    private readonly List<Element> targets = [];
    /// <summary>
    /// The page that the numbers in targets belong to.
    /// </summary>
    private Page? numbered;
    /// <summary>
    /// The open question, if any; Answer takes it and clears it.
    /// </summary>
    private TaskCompletionSource<string?>? question;

    public Window? Window { get; set; }

    // ---- dialogs: shown at once, answered by the next line ------------------------------------------

    public Task<string?> AskAsync(string text)
    {
        Console.WriteLine("? " + text);
        // Continuations run asynchronously, so SetResult in Answer returns at once instead of
        // running the waiting dialog code on the reading thread.
        question = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return question.Task;
    }

    /// <summary>Hands the line to an open dialog; false when none is open.</summary>
    public bool Answer(string line)
    {
        // Exchange takes and clears the question in one step, as the reading thread and the UI
        // thread both touch it; each line answers at most one question.
        if (Interlocked.Exchange(ref question, null) is not { } open) return false;
        open.SetResult(line.Trim());
        return true;
    }

    public async Task<bool> AlertAsync(Page sender, AlertArguments a)
    {
        // Only buttons that exist are listed, so Accept "Yes" with no Cancel shows just "[Yes]".
        var answer = await AskAsync($"{a.Title}: {a.Message}  [{string.Join("] [", new[] { a.Accept, a.Cancel }.Where(b => b is not null))}]");
        // True only when an Accept button exists and the answer matches it ignoring case; any
        // other line counts as declining.
        return a.Accept is not null && string.Equals(answer, a.Accept, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<string?> ActionSheetAsync(Page sender, ActionSheetArguments a)
    {
        // Order shown: the plain buttons, then destruction, then cancel, with null ones dropped.
        var choices = a.Buttons.Append(a.Destruction).Append(a.Cancel).Where(b => b is not null).ToList();
        var answer = await AskAsync($"{a.Title}  [{string.Join("] [", choices)}]");
        // An answer that matches no button returns the Cancel text, which may itself be null.
        return choices.FirstOrDefault(c => string.Equals(c, answer, StringComparison.OrdinalIgnoreCase)) ?? a.Cancel;
    }

    public async Task<string?> PromptAsync(Page sender, PromptArguments a)
    {
        // The initial value is shown in parentheses only when it is non-empty.
        var answer = await AskAsync($"{a.Title}: {a.Message} {(string.IsNullOrEmpty(a.InitialValue) ? "" : "(" + a.InitialValue + ") ")}[{a.Accept}] [{a.Cancel}]");
        // Typing the cancel text in any case gives null, an empty line keeps the initial value (or
        // ""), and anything else is returned as typed after trimming.
        return string.Equals(answer, a.Cancel, StringComparison.OrdinalIgnoreCase) ? null : answer is "" ? a.InitialValue ?? "" : answer;
    }

    // ---- commands -------------------------------------------------------------------------------------

    public async Task RunAsync(string line)
    {
        // Split into at most three parts so the text keeps its spaces: "type 3 Rice 5 kg" gives
        // "type", "3" and "Rice 5 kg".
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // Laid out before numbering, so visibility and sizes are current.
        Layout();
        // Numbers are those of the last 'show' of this page; else those it would give.
        if (numbered != Current()) Number();
        // Numbers are 1-based; a missing, non-numeric or out-of-range number gives no target.
        Element? target = parts.Length > 1 && int.TryParse(parts[1], out var n) && n > 0 && n <= targets.Count ? targets[n - 1] : null;
        // Cases are tried top to bottom: a tap on a disabled button skips the Button case and
        // reaches the View case, which only runs its tap commands.
        switch (parts.FirstOrDefault(), target)
        {
            // An empty line does nothing.
            case (null, _): break;
            case ("show", _): Show(); break;
            // The seconds are parsed in the current culture; without them the wait is one second.
            case ("wait", _): await Task.Delay(TimeSpan.FromSeconds(parts.Length > 1 && double.TryParse(parts[1], out var s) ? s : 1)); break;
            case ("back", _): await Current().Navigation.PopAsync(); break;
            // Replaces the whole text; with no text after the number, the field is cleared.
            case ("type", InputView field): field.Focus(); field.Text = parts.Length > 2 ? parts[2] : string.Empty; break;
            // "14:30" parses to a time of day; text that does not parse falls through to the
            // "cannot be used so" message.
            case ("type", TimePicker time) when DateTime.TryParse(parts.ElementAtOrDefault(2), out var at): time.Focus(); time.Time = at.TimeOfDay; break;
            // Completed is raised only for an Entry; another InputView such as an Editor falls
            // through.
            case ("enter", Entry field): field.SendCompleted(); break;
            // Matches an item ignoring case; with no match IndexOf("") is normally -1, which
            // clears the selection.
            case ("choose", Picker picker): picker.SelectedIndex = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => i.Equals(parts.ElementAtOrDefault(2), StringComparison.OrdinalIgnoreCase)) ?? ""); break;
            case ("tap", Button { IsEnabled: true } button): ((IButtonController)button).SendClicked(); break;
            case ("tap", CheckBox box): box.IsChecked = !box.IsChecked; break;
            case ("tap", Switch toggle): toggle.IsToggled = !toggle.IsToggled; break;
            // Tapping a row selects its item in the list, as a platform list would.
            case ("tap", Row row): row.List.SelectedItem = row.BindingContext; break;
            case ("tap", View view):
                // Only each recognizer's Command is executed, with its parameter; Tapped event
                // handlers are not raised.
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                    tap.Command?.Execute(tap.CommandParameter);
                break;
            case ("help", _): Console.WriteLine(Help); break;
            // A number was given but matches nothing in the current numbering.
            case (_, null) when parts.Length > 1: Console.WriteLine($"? There is no [{parts[1]}] - 'show' numbers what is on the screen."); break;
            // The number names an element, but no case handles this command on its type.
            case (_, { } other) when parts.Length > 1: Console.WriteLine($"? [{parts[1]}] is a {other.GetType().Name}: it cannot be used so."); break;
            default: Console.WriteLine("? Not understood - 'help' lists the commands."); break;
        }
    }

    // ---- the screen as text ------------------------------------------------------------------------------

    /// <summary>The page on show: the top modal page, else the window's page, down through navigation.</summary>
    private Page Current()
    {
        // The top modal page wins over the window's page; this needs Window to be set.
        var page = Window!.Navigation.ModalStack.LastOrDefault() ?? Window.Page!;
        while (page is NavigationPage { CurrentPage: { } inner }) page = inner;
        return page;
    }

    /// <summary>What the window does before it draws: measures and arranges the page on show in its size
    /// (again while that changes what it holds).</summary>
    private void Layout()
    {
        var page = (IView)Current();
        // Three fixed passes, so a change that one arrange causes in what the page holds is
        // measured and arranged again.
        for (var pass = 0; pass < 3; pass++)
        {
            page.Measure(Window!.Width, Window.Height);
            page.Arrange(new Rect(0, 0, Window.Width, Window.Height));
        }
    }

    private List<string> Number()
    {
        // Numbering is rebuilt from scratch, so numbers may shift once the page's content changes.
        targets.Clear();
        numbered = Current();
        return Lines(numbered);
    }

    private void Show()
    {
        Layout();
        var lines = Number();
        // TrimEnd drops the trailing space when the page has no title.
        Console.WriteLine($"== {numbered!.GetType().Name} {numbered.Title}".TrimEnd());
        foreach (var text in lines)
            Console.WriteLine(text);
    }

    private string Mark(Element e)
    {
        // The count after adding is the element's 1-based number.
        targets.Add(e);
        return $"[{targets.Count}]";
    }

    /// <summary>
    /// The tooltip is tried first, then the semantic description, else empty.
    /// </summary>
    private static string Name(Element e) =>
        ToolTipProperties.GetText(e) as string ?? SemanticProperties.GetDescription(e) ?? string.Empty;

    // A glyph of an icon font reads as its tooltip.
    private static string Words(string? text) =>
        string.IsNullOrEmpty(text) || text.All(c => c is >= '\uE000' and <= '\uF8FF') ? string.Empty : text.Trim();

    private List<string> Lines(Element e)
    {
        // A hidden element and everything under it are neither shown nor numbered.
        if (e is VisualElement { IsVisible: false }) return [];
        // Only views with a tap recognizer count as tappable containers or links.
        var tappable = e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        switch (e)
        {
            case Label label:
                // Formatted text wins over plain text, and text made only of icon glyphs reads as
                // empty.
                var text = Words(label.FormattedText?.ToString() ?? label.Text);
                // A tappable label is numbered and put in angle brackets, falling back to its
                // tooltip when it has no words.
                if (tappable) return [$"{Mark(label)} <{(text.Length > 0 ? text : Name(label))}>"];
                // An untappable label without words gives no line.
                return text.Length > 0 ? [text] : [];
            case Button button:
                // Buttons are always numbered, even when disabled, and are marked as such.
                return [$"{Mark(button)} ({(Words(button.Text) is { Length: > 0 } t ? t : Name(button))}){(button.IsEnabled ? "" : " disabled")}"];
            case InputView field:
                // A password shows as one star per character.
                var shown = field is Entry { IsPassword: true } ? new string('*', field.Text?.Length ?? 0) : field.Text;
                // Read-only when the field is disabled or set read-only.
                return [$"{Mark(field)} __{field.Placeholder}: {shown}__{(field.IsEnabled && !field.IsReadOnly ? "" : " read-only")}"];
            case CheckBox box:
                return [$"{Mark(box)} [{(box.IsChecked ? "x" : " ")}]"];
            case Switch toggle:
                return [$"{Mark(toggle)} {(toggle.IsToggled ? "(on)" : "(off)")}"];
            case Picker picker:
                return [$"{Mark(picker)} {picker.SelectedItem} v ({string.Join(" | ", picker.Items)})"];
            case DatePicker date:
                // Shown but not numbered, so no command can address it.
                return [date.Date?.ToShortDateString() ?? ""];
            case TimePicker time:
                // The time is formatted by adding it to today's date and applying the picker's
                // Format.
                return [$"{Mark(time)} __{(time.Time is { } at ? DateTime.Today.Add(at).ToString(time.Format) : "")}__"];
            case ActivityIndicator { IsRunning: true }:
                return ["(working...)"];
            case WebView web:
                return [$"(web page {(web.Source as UrlWebViewSource)?.Url})"];
            // A list is rendered from its items, not from its visual children.
            case ItemsView items:
                return Rows(items);
        }
        // Any other element reads as its children's lines in tree order.
        var children = ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Lines).ToList();
        // A row of controls reads as one line.
        if (e is HorizontalStackLayout or Grid { RowDefinitions.Count: <= 1, ColumnDefinitions.Count: > 1 })
            children = children.Count > 0 ? [string.Join("   ", children)] : [];
        if (tappable)
            children = children.Count > 0 ? [$"{Mark(e)} <{children[0]}", .. children.Skip(1), ">"] : [$"{Mark(e)} <{Name(e)}>"];
        return children;
    }

    /// <summary>A list's rows, each built from the list's template as the platform would, for the first 40.</summary>
    private List<string> Rows(ItemsView items)
    {
        // A null source counts as empty.
        var source = items.ItemsSource?.Cast<object>().ToList() ?? [];
        if (source.Count == 0)
            return items.EmptyView switch { string text => [text], View view => Lines(view), _ => [] };
        var lines = new List<string>();
        // At most 40 rows are built; 55 items give 40 rows and "... 15 more".
        foreach (var item in source.Take(40))
        {
            // A template selector picks a template for each item.
            var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
            // With no template, or one that does not make a View, the row is the item's ToString
            // text.
            var content = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
            // Setting the item as binding context lets the template's bindings resolve before the
            // row is read.
            content.BindingContext = item;
            var row = new Row(items as SelectableItemsView) { BindingContext = item, Content = content };
            // Rows are numbered only when the list supports selection.
            var mark = row.List is null ? "" : Mark(row) + " ";
            // Compared by reference, since both sides are typed object.
            var selected = row.List?.SelectedItem == item ? " (selected)" : "";
            lines.Add(mark + string.Join("   ", Lines(content)) + selected);
        }
        if (source.Count > 40) lines.Add($"... {source.Count - 40} more");
        return lines;
    }

    /// <summary>
    /// A row that remembers its list, so tapping it can set that list's SelectedItem.
    /// </summary>
    private sealed class Row(SelectableItemsView? list) : ContentView
    {
        public SelectableItemsView? List { get; } = list;
    }
}
