using System.Globalization;
using System.Text.Json.Nodes;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Keyboard = Microsoft.Maui.Keyboard;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// Constructors for the typed field editors. Each one reads and writes ONE JSON
/// node, so the same editor serves a form, a filter row and a setting: the
/// caller never sees the type. A value that is blank reads as no value.
/// </summary>
public static class FieldEditors
{
    /// <summary>The serial-number box a scan puts the code into and Enter opens.</summary>
    public const string SerialKeyId = "best-serial-key";

    private static Color Muted => BestTheme.TextMuted;

    private static Color Strong => BestTheme.TextStrong;

    /// <summary>Build the editor for a field, of whatever kind it is.</summary>
    public static FieldEditor Build(Field field)
    {
        string label = field.Label;
        switch (field.Kind)
        {
            case FieldKind.Bool:
                return BoolEditor(field);
            case FieldKind.Integer:
            case FieldKind.Decimal:
            case FieldKind.Money:
                return NumberEditor(field, label);
            case FieldKind.Date:
                return DateEditor(field, label);
            case FieldKind.Choice:
                return ChoiceEditor(field, label);
            case FieldKind.Lookup:
                return LookupEditor(field, label);
            case FieldKind.Info:
                // Only an Info field named serialNumber gets the scannable box. Other Info fields
                // are read-only rows.
                if (field.Name == "serialNumber")
                    return SerialKeyEditor(field);
                return InfoEditor(field);
            default:
                return TextEditor(field, label);
        }
    }

    /// <summary>
    /// Wrap a widget and its read, write and error callbacks into an editor.
    /// </summary>
    /// <param name="field">The definition of what is being edited.</param>
    /// <param name="view">The widget to place.</param>
    /// <param name="read">The value to save, or null for "no value".</param>
    /// <param name="write">Show a value (null shows the default).</param>
    /// <param name="setError">Show a rule message (null or empty hides it).</param>
    /// <param name="setItems">
    /// For a <see cref="FieldKind.Lookup"/> field: show this page of available
    /// choices. A Lookup's choices are a page that changes as the search does,
    /// so they are handed in.
    /// </param>
    private static FieldEditor Make(
        Field field,
        View view,
        Func<JsonNode?> read,
        Action<JsonNode?> write,
        Action<string> setError,
        Action<IReadOnlyList<Best.Api.Contracts.LookupItem>>? setItems = null) =>
        new()
        {
            Field = field,
            View = view,
            Read = read,
            Write = write,
            SetError = setError,
            SetItems = setItems,
        };

    /// <summary>
    /// Public wrapper around the classic floating-label field box. Host pages
    /// that need extra surrounding chrome still use the same input styling.
    /// </summary>
    public static (View box, Action<string> setError) FloatingBox(
        string caption,
        View control,
        string? hint = null,
        bool required = false)
        => Boxed(caption, control, hint, required);

    /// <summary>
    /// An editor's control inside the thin bordered box that carries its
    /// caption on top. The caption turns to the primary colour while the
    /// control has focus, and a rule message shows under the box.
    /// </summary>
    private static (View view, Action<string> setError) Boxed(
        string caption,
        View control,
        string? hint,
        bool required)
    {
        if (control is Entry entry)
        {
            entry.TextColor = Strong;
            entry.PlaceholderColor = BestTheme.Hint;
        }
        else if (control is Editor editor)
        {
            editor.TextColor = Strong;
            editor.PlaceholderColor = BestTheme.Hint;
        }
        // Entry and Editor lose their own underline or border so only the outer box shows.
        if (control is Entry or Editor) Borderless.NoInnerBorder(control);

        var label = new Label
        {
            Text = caption,
            TextColor = Muted,
            InputTransparent = true,
            Margin = new Thickness(11, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
        };

        // The editor gets its margin before it is added to the grid.
        control.Margin = new Thickness(0, 16, 0, 0);
        var grid = new Grid { MinimumHeightRequest = 52 };
        grid.Add(control);
        // The label is added after the control so it draws over it in the same grid cell. Being
        // input transparent, it lets taps reach the control underneath.
        grid.Add(label);

        var box = new Border
        {
            Stroke = BestTheme.CardBorder,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Padding = new Thickness(6, 2),
            BackgroundColor = Colors.White,
            Content = grid,
        };

        // A combo box or a date box is focused through its text box.
        InputView? input = control switch
        {
            InputView picked => picked,
            TypeaheadComboBox combo => combo.TextBox,
            DateBox dated => dated.TextBox,
            _ => null,
        };

        // A hint fills the placeholder only when the control has none of its own.
        if (input is Entry withPlaceholder
            && string.IsNullOrEmpty(withPlaceholder.Placeholder)
            && !string.IsNullOrEmpty(hint))
            withPlaceholder.Placeholder = hint;
        else if (input is Editor editorHint
            && string.IsNullOrEmpty(editorHint.Placeholder)
            && !string.IsNullOrEmpty(hint))
            editorHint.Placeholder = hint;

        void Sync()
        {
            label.TextColor = input?.IsFocused == true ? BestTheme.Primary : Muted;
        }

        label.FontSize = 11;
        label.FontAttributes = FontAttributes.Bold;
        label.TranslationY = 3;
        if (input is not null)
        {
            input.Focused += (_, _) => Sync();
            input.Unfocused += (_, _) => Sync();
        }
        // Sets the caption colour once, since the control may already have focus.
        Sync();

        var error = new Label { TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false };
        void SetError(string message)
        {
            error.Text = message ?? string.Empty;
            error.IsVisible = !string.IsNullOrEmpty(message);
            // An error turns the box border red, and clearing the message restores the normal
            // border.
            box.Stroke = string.IsNullOrEmpty(message) ? BestTheme.CardBorder : BestTheme.Danger;
        }

        var @out = new VerticalStackLayout { Spacing = 3 };
        var contentGrid = new Grid();
        contentGrid.Add(box);
        if (required)
        {
            // Required fields show a thin red bar along the box's right edge. It is input
            // transparent so taps still reach the box.
            contentGrid.Add(new BoxView
            {
                WidthRequest = 3,
                Color = BestTheme.Danger,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0, 1, 1, 1),
                InputTransparent = true,
            });
        }
        @out.Add(contentGrid);
        @out.Add(error);
        return (@out, SetError);
    }

    private static FieldEditor TextEditor(Field field, string label)
    {
        Func<string> get;
        Action<string> set;
        View widget;
        Action<Action> onChange;

        if (field.Kind == FieldKind.Multiline)
        {
            var editor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
            editor.MinimumHeightRequest = 64;
            editor.BackgroundColor = Colors.Transparent;
            widget = editor;
            get = () => editor.Text ?? string.Empty;
            set = text => editor.Text = text;
            onChange = a => editor.TextChanged += (_, _) => a();
        }
        else
        {
            var entry = new Entry();
            entry.BackgroundColor = Colors.Transparent;
            entry.Keyboard = field.Kind == FieldKind.Email ? Keyboard.Email
                : field.Kind == FieldKind.Phone ? Keyboard.Telephone
                : Keyboard.Default;
            widget = entry;
            get = () => entry.Text ?? string.Empty;
            set = text => entry.Text = text;
            onChange = a => entry.TextChanged += (_, _) => a();
        }
        set(field.DefaultText ?? string.Empty);

        var (view, setError) = Boxed(label, widget, field.Hint, field.Required);
        // Captured by the change callback. Because the default text is set before the handler is
        // hooked, building raises no change.
        FieldEditor? built = null;
        onChange(() => built?.RaiseChanged());
        built = Make(
            field,
            view,
            read: () => string.IsNullOrWhiteSpace(get()) ? null : JsonValue.Create(get().Trim()),
            write: node => set(node?.ToString() ?? string.Empty),
            setError: setError);

        // Built is assigned by now, so blur always has an editor to raise on.
        widget.Unfocused += (_, _) => built.RaiseBlurred();
        return built;
    }

    private static FieldEditor NumberEditor(Field field, string label)
    {
        var integer = field.Kind == FieldKind.Integer;
        var entry = new Entry();
        entry.Keyboard = Keyboard.Numeric;
        entry.BackgroundColor = Colors.Transparent;
        entry.HorizontalTextAlignment = TextAlignment.End;

        // Parsing uses the invariant culture, so the decimal separator is a point whatever the
        // device language is.
        decimal? Parse() =>
            decimal.TryParse(entry.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                ? d : null;

        // Integers show with no decimals and other numbers with at most two, without trailing
        // zeros. For example, 3.10 shows as "3.1" and 7 as "7".
        void Put(decimal? d) =>
            entry.Text = d is null ? string.Empty
                : integer ? d.Value.ToString("0", CultureInfo.InvariantCulture)
                : d.Value.ToString("0.##", CultureInfo.InvariantCulture);

        // A default that does not parse leaves the box empty.
        if (decimal.TryParse(field.DefaultText, NumberStyles.Number, CultureInfo.InvariantCulture, out var start))
            Put(start);

        var (view, setError) = Boxed(label, entry, field.Hint, field.Required);

        // The editor is declared before Make so the change handler can reach it. It stays null
        // until Make returns, so changes made while building raise nothing.
        FieldEditor? result = null;
        entry.TextChanged += (_, _) => result?.RaiseChanged();
        result = Make(
            field,
            view,
            read: () => Parse() is decimal d ? JsonValue.Create(d)
                : field.Nullable ? null
                : JsonValue.Create(0m),
            write: node => Put(node is JsonValue v && v.TryGetValue(out decimal d) ? d : null),
            setError: setError);
        return result;
    }

    /// <summary>
    /// A date box, the one the app uses wherever a date is filled in. A value
    /// that is not a date falls back to the field's default date.
    /// </summary>
    private static FieldEditor DateEditor(Field field, string label)
    {
        var box = new DateBox(!field.Nullable);
        if (DateDefaults.For(field.DefaultText, DateTime.Today) is DateTime start)
            box.Date = start;

        var (view, setError) = Boxed(label, box, null, field.Required);

        FieldEditor? result = null;
        box.DateChanged += (_, _) => result?.RaiseChanged();
        // The date box's own parse message is shown through the same error line as rule messages.
        box.Invalid += (_, message) => setError(message);
        result = Make(
            field,
            view,
            read: () => box.Date is DateTime d ? JsonValue.Create(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) : null,
            write: node => box.Date = (node as JsonValue)?.TryGetValue(out DateTime d) == true
                ? d : DateDefaults.For(field.DefaultText, DateTime.Today) ?? (field.Nullable ? default(DateTime?) : DateTime.Today),
            setError: setError);
        // Hands the date box to the caller on the editor itself.
        result.DateBox = box;
        return result;
    }

    private static FieldEditor BoolEditor(Field field)
    {
        var check = CheckBoxLook.WhiteTick(new CheckBox
        {
            IsChecked = field.DefaultText == "true",
            WidthRequest = 32,
            MinimumWidthRequest = 0,
            Color = BestTheme.Primary,
            VerticalOptions = LayoutOptions.Center,
        });
        var row = new HorizontalStackLayout { Spacing = 6, Margin = new Thickness(0, 2) };
        row.Add(check);

        // Tapping the label toggles the box.
        var label = new Label { Text = field.Label, TextColor = Strong, VerticalOptions = LayoutOptions.Center };
        label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => check.IsChecked = !check.IsChecked) });
        row.Add(label);

        FieldEditor? result = null;
        check.CheckedChanged += (_, _) => result?.RaiseChanged();
        result = Make(
            field,
            row,
            read: () => JsonValue.Create(check.IsChecked),
            write: node => check.IsChecked = node is JsonValue v && v.TryGetValue(out bool b) ? b : field.DefaultText == "true",
            setError: _ => { });
        return result;
    }

    /// <summary>
    /// A choice field is typed, not picked: the box suggests from the field's
    /// choices as you type, and the chosen text is saved as it stands.
    /// </summary>
    private static FieldEditor ChoiceEditor(Field field, string label)
    {
        var combo = new TypeaheadComboBox
        {
            Items = field.Choices.Cast<object>().ToList(),
            Placeholder = field.Hint ?? "Type to find",
            DisplayText = item => Values.ChoiceText(item as string),
        };

        // The default, or else the first choice, is selected to start.
        combo.SelectedItem = field.DefaultText ?? field.Choices.FirstOrDefault();
        var (view, setError) = Boxed(label, combo, null, field.Required);

        FieldEditor? result = null;
        combo.SelectionChanged += (_, _) => result?.RaiseChanged();
        result = Make(
            field,
            view,
            read: () => combo.SelectedItem is string s ? JsonValue.Create(s) : null,
            write: node => combo.SelectedItem = node?.ToString() ?? field.DefaultText ?? field.Choices.FirstOrDefault(),
            setError: setError);
        return result;
    }

    /// <summary>
    /// A lookup is the form's control for a foreign record; it saves the
    /// record's id. Its choices are a page the caller fetches and hands in
    /// through SetItems. The placeholder is the help text, same as for a choice.
    /// </summary>
    private static FieldEditor LookupEditor(Field field, string label)
    {
        var combo = new TypeaheadComboBox
        {
            Placeholder = field.Hint ?? "Type to find",
            DisplayText = item => (item as Best.Api.Contracts.LookupItem)?.Display ?? string.Empty,
        };
        var (view, setError) = Boxed(label, combo, null, field.Required);

        // The id to show - the value to save until a fetched choice replaces
        // it - and whether the box is being filled in code rather than by its
        // user.
        int? wanted = null;
        var items = new List<Best.Api.Contracts.LookupItem>();
        var filling = false;
        FieldEditor? result = null;

        void Fill()
        {
            filling = true;
            // The filling flag stops the SelectionChanged handler from treating this code-driven
            // selection as a user pick. Without it, an id missing from the current page would set
            // the selection to null, that null would be copied into wanted, and the saved id would
            // be lost.
            combo.SelectedItem = items.FirstOrDefault(i => i.Id == wanted);
            filling = false;
        }

        combo.SelectionChanged += (_, _) =>
        {
            if (filling) return;
            // Only a user pick reaches here. Clearing the box sets wanted to null.
            wanted = (combo.SelectedItem as Best.Api.Contracts.LookupItem)?.Id;
            result?.RaiseChanged();
        };
        result = Make(
            field,
            view,
            read: () => combo.SelectedItem is Best.Api.Contracts.LookupItem item && item.Id != 0 ? JsonValue.Create(item.Id)
                : wanted is { } id and not 0 ? JsonValue.Create(id)
                : null,
            write: node =>
            {
                // A node that is not an integer, including null, clears the wanted id.
                wanted = node is JsonValue v && v.TryGetValue(out int id) ? id : null;
                Fill();
            },
            setError: setError,
            setItems: choices =>
            {
                items = choices.ToList();
                // Replacing Items can change or clear the selection. The flag keeps that from
                // overwriting wanted, and Fill then reselects the wanted id if the new page holds
                // it.
                filling = true;
                combo.Items = items.Cast<object>().ToList();
                filling = false;
                Fill();
            });
        return result;
    }

    /// <summary>
    /// The serial-number box: the code comes from a scan gun or is typed, and
    /// Enter opens the record it names. Focusing the box selects its text.
    /// </summary>
    private static FieldEditor SerialKeyEditor(Field field)
    {
        var entry = new Entry { Placeholder = "auto on save - or type one + Enter to open it" };
        entry.BackgroundColor = Colors.Transparent;
        entry.AutomationId = SerialKeyId;

        var (view, setError) = Boxed(field.Label, entry, null, false);

        FieldEditor? result = null;
        // Enter raises open with the trimmed text, which may be empty.
        entry.Completed += (_, _) => result?.RaiseOpen(entry.Text?.Trim() ?? string.Empty);
        entry.Focused += (_, _) =>
        {
            // Selecting the whole text on focus lets a new scan or typed code replace the old one.
            entry.CursorPosition = 0;
            entry.SelectionLength = entry.Text?.Length ?? 0;
        };

        result = Make(
            field,
            view,
            read: () => null,            // display-only - saving never sends it
            write: node => entry.Text = node?.ToString() ?? string.Empty,
            setError: setError);
        return result;
    }

    /// <summary>
    /// A read-only value: label on the left, value on the right. It reads
    /// back the value it shows; the form never saves it.
    /// </summary>
    private static FieldEditor InfoEditor(Field field)
    {
        JsonNode? shown = null;
        // The label column takes the free width, the value column sizes to
        // its text.
        var value = new Label { FontAttributes = FontAttributes.Bold, TextColor = Strong, HorizontalOptions = LayoutOptions.End };
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Padding = new Thickness(4, 2),
            IsVisible = false,
        };
        row.Add(new Label { Text = field.Label, TextColor = Muted }, 0, 0);
        row.Add(value, 1, 0);

        return Make(
            field,
            row,
            read: () => shown,           // display-only - saving never sends it
            write: node =>
            {
                shown = node;
                // Hide the whole row while there is no value to show.
                var hasValue = node is not null && !string.IsNullOrEmpty(node.ToString());
                row.IsVisible = hasValue;
                value.Text = hasValue
                    ? (field.Hint == "Money" && node is JsonValue v && v.TryGetValue(out decimal money)
                        ? Values.Money(money)
                        : node!.ToString())
                     : string.Empty;
            },
            setError: _ => { });
    }
}
