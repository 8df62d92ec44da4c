/*
 * Renders a date text box inside a wrapper with a calendar button, plus a drop-down calendar, and
 * binds a TDate value that is cast through object from a DateTime. Typed text goes from
 * OnTextChanged through TryParseEntry and RangeProblem to SetDate, which raises DateChanged. Bad
 * or out-of-range entries set the invalid state, which shows under the box and goes into the
 * cascading EditContext's message store. OnParametersSet keeps the shown text in step with Date
 * and swaps a year before 1901 for a default day, which OnAfterRenderAsync writes back after the
 * render. A required field that is blanked waits until focus leaves the wrapper before taking its
 * default day.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

public partial class AppDateEdit<TDate> : ComponentBase
{
    /// <summary>
    /// Bound two-way with DateChanged; a value with a year before 1901 counts as unset and is
    /// replaced.
    /// </summary>
    [Parameter]
    public TDate Date { get; set; } = default!;

    [Parameter]
    public EventCallback<TDate> DateChanged { get; set; }

    /// <summary>
    /// Names the form field; without it no message reaches the EditContext, though the error still
    /// shows under the box.
    /// </summary>
    [Parameter]
    public Expression<Func<TDate>>? DateExpression { get; set; }

    [Parameter]
    public string InputId { get; set; } = null!;

    [Parameter]
    public string? NullText { get; set; } = null;

    [Parameter]
    public string? CssClass { get; set; } = null;

    [Parameter]
    public DataEditorClearButtonDisplayMode ClearButtonDisplayMode { get; set; }

    [Parameter]
    public bool? Required { get; set; }

    /// <summary>
    /// Base day for signed day-offset entries; when it is null or unset, today is used instead.
    /// </summary>
    [Parameter]
    public DateTime? RelativeTo { get; set; }

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public bool ReadOnly { get; set; } = false;

    /// <summary>
    /// Compared by date part only; when set, it also bounds the calendar in place of CalendarFloor.
    /// </summary>
    [Parameter]
    public DateTime? MinDate { get; set; }

    [Parameter]
    public DateTime? MaxDate { get; set; }

    /// <summary>
    /// With a handler, an out-of-range typed date is still committed and its message goes here
    /// instead of to the form.
    /// </summary>
    [Parameter]
    public EventCallback<string> OutOfRange { get; set; }

    /// <summary>
    /// The problem with a date against the range, or null when it lies inside.
    /// </summary>
    public static string? RangeProblem(DateTime date, DateTime? min, DateTime? max)
    {
        // Only the date parts are compared, so a bound carrying a time of day still admits that
        // whole day.
        var below = min is { } lo && date.Date < lo.Date;
        var above = max is { } hi && date.Date > hi.Date;
        // The wording depends on which bounds exist, not on which was crossed: with both set, a
        // date below the range still reads "between".
        return !below && !above
            ? null
            : min is { } && max is { }
                ? $"Date must be between {min.Value:d} and {max.Value:d}"
                : min is { }
                    ? $"Date must be on or after {min.Value:d}"
                    : max is { } ? $"Date must be on or before {max.Value:d}" : null;
    }

    /// <summary>
    /// An explicit Required wins; otherwise a plain DateTime is required and DateTime? is not.
    /// </summary>
    private bool IsRequired => Required ?? !IsNullable;

    /// <summary>
    /// Unique per instance so the drop-down can position itself against this wrapper through "#"
    /// plus the id.
    /// </summary>
    private readonly string wrapperId = $"appDate-{Guid.NewGuid():N}";

    /// <summary>
    /// Text for a range error, shown in place of the generic messages.
    /// </summary>
    private string? rangeMessage;
    /// <summary>
    /// What the box shows; while invalid or awaiting the default day it can differ from Date.
    /// </summary>
    private string? text;
    private bool calendarOpen;
    private bool invalid;
    /// <summary>
    /// Month the calendar shows, set from CalendarDate each time it opens.
    /// </summary>
    private DateTime calendarMonth = ClientTime.Today;
    private EditContext? messagesContext;
    private ValidationMessageStore? messages;
    private FieldIdentifier? field;
    private DateTime? lastDate;
    /// <summary>
    /// Set in OnParametersSet when an unset Date must be replaced by unsetToFix after the render.
    /// </summary>
    private bool fixUnset;
    private DateTime? unsetToFix;
    /// <summary>
    /// True while a required field sits blank, waiting for focus to leave.
    /// </summary>
    private bool pendingToday;
    /// <summary>
    /// Keeps the error text hidden when a range error was handed to OutOfRange rather than to the
    /// form.
    /// </summary>
    private bool quietRange;

    /// <summary>
    /// Drops empty parts; with CssClass "wide", required and invalid, it gives "wide required-field
    /// app-date-invalid".
    /// </summary>
    private string? EditorCssClass => string.Join(' ', new[] { CssClass, IsRequired ? "required-field" : null, invalid ? "app-date-invalid" : null }.Where(c => !string.IsNullOrEmpty(c)));

    /// <summary>
    /// A range message wins; otherwise empty text means the value is missing and any other text
    /// failed to parse.
    /// </summary>
    private string ErrorText => rangeMessage ?? (string.IsNullOrEmpty(text) ? "Date is required" : "Not a valid date");

    [CascadingParameter]
    private EditContext? EditContext { get; set; }

    /// <summary>
    /// Calendar limits used when MinDate or MaxDate is absent.
    /// </summary>
    private static readonly DateTime CalendarFloor = new(1900, 1, 1);
    private static readonly DateTime CalendarCeiling = new(2100, 12, 31);
    /// <summary>
    /// True only when TDate is a Nullable&lt;T&gt;.
    /// </summary>
    private static readonly bool IsNullable = Nullable.GetUnderlyingType(typeof(TDate)) is not null;

    /// <summary>
    /// Read from DateEntryFormat on each access.
    /// </summary>
    private static string[] Groups => DateEntryFormat.Groups;
    private static string Separator => DateEntryFormat.Separator;

    private const string CalendarIcon = "<svg width=\"16\" height=\"16\" viewBox=\"0 0 16 16\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M4 0h1v2h6V0h1v2h2.5A1.5 1.5 0 0 1 16 3.5v11a1.5 1.5 0 0 1-1.5 1.5h-13A1.5 1.5 0 0 1 0 14.5v-11A1.5 1.5 0 0 1 1.5 2H4V0Zm11 6H1v8.5a.5.5 0 0 0 .5.5h13a.5.5 0 0 0 .5-.5V6ZM3 8h2v2H3V8Zm4 0h2v2H7V8Zm4 0h2v2h-2V8ZM3 11h2v2H3v-2Zm4 0h2v2H7v-2Z\"></path></svg>";

    /// <summary>
    /// Runs as an inline focusin handler; the zero timeout defers select until the browser has
    /// placed the caret, and only if the input still has focus.
    /// </summary>
    private const string SelectOnFocusScript = "const t = event.target; if (t.tagName === 'INPUT') setTimeout(() => { if (document.activeElement === t) t.select(); }, 0);";

    /// <summary>
    /// A two digit year is allowed only when the year comes last; it is read as a year from 2000 on.
    /// </summary>
    private static bool ShortYearAllowed(string[] groups) => groups[^1] == "yyyy";

    /// <summary>
    /// The wrapper holds the box and the error line, so focusout from the input bubbles to it; the
    /// drop-down is rendered after the wrapper, not inside it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", wrapperId);
        builder.AddAttribute(2, "class", "app-date-edit");
        builder.AddAttribute(3, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocusOut));
        builder.AddAttribute(4, "onfocusin", SelectOnFocusScript);

        builder.OpenComponent<DxTextBox>(5);
        builder.AddComponentParameter(6, "Text", text);
        builder.AddComponentParameter(7, "TextChanged", EventCallback.Factory.Create<string>(this, OnTextChanged));
        // Turns off the box's own validation display, so errors come only from this component.
        builder.AddComponentParameter(8, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(9, "Enabled", Enabled);
        builder.AddComponentParameter(10, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(11, "InputId", InputId);
        builder.AddComponentParameter(12, "NullText", NullText);
        builder.AddComponentParameter(13, "CssClass", EditorCssClass);
        builder.AddComponentParameter(14, "ClearButtonDisplayMode", ClearButtonDisplayMode);
        builder.AddAttribute(15, "Buttons", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<DxEditorButton>(16);
            buttons.AddComponentParameter(17, "Tooltip", "Pick from calendar");
            buttons.AddComponentParameter(18, "Focusable", false);
            buttons.AddComponentParameter(19, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCalendar));
            // The calendar button is off whenever the editor is disabled or read-only.
            buttons.AddComponentParameter(20, "Enabled", Enabled && !ReadOnly);
            buttons.AddAttribute(21, "ChildContent", (RenderFragment<RenderFragment>)(_ => icon => icon.AddMarkupContent(22, CalendarIcon)));
            buttons.CloseComponent();
        }));
        builder.CloseComponent();

        // A quiet range error keeps the invalid class on the box but shows no text under it.
        if (invalid && !quietRange)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "app-date-error");
            builder.AddContent(25, ErrorText);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenComponent<DxDropDown>(27);
        builder.AddComponentParameter(28, "PositionTarget", "#" + wrapperId);
        builder.AddComponentParameter(29, "PositionMode", DropDownPositionMode.Bottom);
        builder.AddComponentParameter(30, "CloseMode", DropDownCloseMode.Close);
        builder.AddComponentParameter(31, "CloseOnOutsideClick", true);
        builder.AddComponentParameter(32, "HeaderVisible", false);
        builder.AddComponentParameter(33, "FooterVisible", false);
        builder.AddComponentParameter(34, "IsOpen", calendarOpen);
        // Keeps calendarOpen in step when the drop-down closes itself, such as on an outside
        // click.
        builder.AddComponentParameter(35, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, open => calendarOpen = open));
        builder.AddAttribute(36, "BodyContentTemplate", (RenderFragment<IPopupElementInfo>)(_ => body =>
        {
            body.OpenComponent<DxCalendar<DateTime>>(37);
            body.AddComponentParameter(38, "ValidationEnabled", (bool?)false);
            body.AddComponentParameter(39, "SelectedDate", CalendarDate);
            body.AddComponentParameter(40, "SelectedDateChanged", EventCallback.Factory.Create<DateTime>(this, PickFromCalendar));
            // The calendar takes the date part of each bound, matching RangeProblem.
            body.AddComponentParameter(41, "MinDate", MinDate is { } min ? min.Date : CalendarFloor);
            body.AddComponentParameter(42, "MaxDate", MaxDate is { } max ? max.Date : CalendarCeiling);
            body.AddComponentParameter(43, "VisibleDate", calendarMonth);
            body.AddComponentParameter(44, "VisibleDateChanged", EventCallback.Factory.Create<DateTime>(this, month => calendarMonth = month));
            body.CloseComponent();

            body.OpenElement(46, "div");
            body.AddAttribute(47, "class", "app-date-long");
            body.AddAttribute(48, "aria-live", "polite");
            // Follows CalendarDate, so it shows the bound date or the default day, not an
            // uncommitted selection.
            body.AddContent(49, ToLongText(CalendarDate));
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // A new message store is made only when the cascading EditContext instance changes;
        // invalid is reset since old messages belonged to the old context.
        if (!ReferenceEquals(EditContext, messagesContext))
        {
            messagesContext = EditContext;
            messages = EditContext is null ? null : new ValidationMessageStore(EditContext);
            invalid = false;
        }

        field = DateExpression is not null ? FieldIdentifier.Create(DateExpression) : null;

        var value = AsDateTime(Date);
        // For an optional DateTime?, an unset value becomes null; otherwise it becomes the default
        // day, and fixUnset is set only when that differs from the incoming value.
        if (IsUnset(value))
        {
            unsetToFix = IsNullable && !IsRequired ? null : DefaultDate(MinDate, MaxDate, ClientTime.Today);
            fixUnset = value != unsetToFix;
            value = unsetToFix;
        }

        // A new incoming value drops any invalid or pending state left from earlier typing.
        if (value != lastDate)
        {
            lastDate = value;
            pendingToday = false;
            SetInvalid(false);
        }

        // Typed text that is invalid, or a blank awaiting the default, survives a re-render from
        // the parent.
        if (!invalid && !pendingToday)
        {
            text = ToText(value);
        }
    }

    /// <summary>
    /// The date that stands for today. When today is outside the range it is the lower bound, or the upper bound when there is no lower one.
    /// </summary>
    internal static DateTime DefaultDate(DateTime? min, DateTime? max, DateTime today) =>
        (min is { } lo && today < lo.Date) || (max is { } hi && today > hi.Date)
            ? min?.Date ?? max!.Value.Date
            : today;

    /// <summary>
    /// Only a non-null value counts, so default(DateTime), with year 1, is unset and null is not.
    /// </summary>
    internal static bool IsUnset(DateTime? date) => date is { Year: < 1901 };

    /// <summary>
    /// The flag is cleared before the await so a render triggered by DateChanged does not write
    /// again; redraw is off because OnParametersSet already set the text.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (fixUnset)
        {
            fixUnset = false;
            await SetDate(unsetToFix, redraw: false);
        }
    }

    /// <summary>
    /// Leaving a blanked field puts its default day back in it.
    /// </summary>
    private async Task OnFocusOut()
    {
        // Only a blanked required field needs work here.
        if (!pendingToday)
        {
            return;
        }

        pendingToday = false;
        SetInvalid(false);
        await SetDate(DefaultDate(MinDate, MaxDate, ClientTime.Today), redraw: false);
    }

    private async Task OnTextChanged(string typed)
    {
        text = typed;

        // Blank input commits null only for an optional DateTime?; otherwise the value stays as it
        // was and the default is filled in on focus out.
        if (string.IsNullOrWhiteSpace(typed))
        {
            if (IsNullable && !IsRequired)
            {
                SetInvalid(false);
                await SetDate(null);
            }
            else
            {
                pendingToday = true;
                text = string.Empty;
                SetInvalid(false);
            }
            return;
        }

        pendingToday = false;
        // RelativeTo serves as the offset base only when set and not unset.
        var relativeTo = RelativeTo is { } base_ && !IsUnset(base_) ? base_.Date : (DateTime?)null;
        if (TryParseEntry(typed, relativeTo, ClientTime.Today, Groups, Separator, DateEntryFormat.Culture, out var date))
        {
            var outside = RangeProblem(date, MinDate, MaxDate);
            if (outside is not null)
            {
                if (OutOfRange.HasDelegate)
                {
                    // Not reported to the form and no error text shown, yet the date is committed
                    // before OutOfRange runs.
                    SetInvalid(true, outside, toForm: false);
                    await SetDate(date);
                    await OutOfRange.InvokeAsync(outside);
                }
                else
                {
                    // Without a handler the date is not committed, so Date keeps its previous
                    // value while the form gets the range message.
                    SetInvalid(true, outside);
                }
                return;
            }

            SetInvalid(false);
            await SetDate(date);
        }
        else
        {
            // Unparseable text leaves Date unchanged and keeps the typed text on screen.
            SetInvalid(true);
        }
    }

    private void SetInvalid(bool value, string? rangeText = null, bool toForm = true)
    {
        // Clearing an already valid state returns early, so the message store is not cleared and
        // the form not notified on every keystroke.
        if (!value && !invalid)
        {
            return;
        }

        invalid = value;
        quietRange = value && !toForm;
        rangeMessage = value ? rangeText : null;

        // With no EditContext or no DateExpression only the local state changes.
        if (messages is null || field is not { } id)
        {
            return;
        }

        // Clearing first keeps at most one message from this store on the field; the notification
        // lets validation messages and summaries redraw.
        messages.Clear(id);
        if (value && toForm)
        {
            messages.Add(id, rangeText ?? (string.IsNullOrEmpty(text) ? "Date is required" : "Enter a valid date"));
        }
        EditContext!.NotifyValidationStateChanged();
    }

    private async Task PickFromCalendar(DateTime picked)
    {
        // A pick closes the calendar and drops any invalid or pending state before committing.
        calendarOpen = false;
        pendingToday = false;
        SetInvalid(false);
        await SetDate(picked);
    }

    private void ToggleCalendar()
    {
        calendarOpen = !calendarOpen;
        if (calendarOpen)
        {
            // Opening jumps the calendar to the month of the bound date or the default day.
            calendarMonth = CalendarDate;
        }
    }

    /// <summary>
    /// Drops any time of day and records lastDate, so OnParametersSet does not treat the echoed
    /// value as new and reset state.
    /// </summary>
    private async Task SetDate(DateTime? value, bool redraw = true)
    {
        var shown = ToText(value);
        if (redraw && !string.Equals(text, shown, StringComparison.Ordinal))
        {
            // render once with no text so the box takes the new text even where it still holds what was typed
            text = null;
            StateHasChanged();
            await Task.Yield();
        }

        text = shown;
        lastDate = value?.Date;
        // Null becomes default(TDate); a value is cast through object, which works only when TDate
        // is DateTime or DateTime?.
        await DateChanged.InvokeAsync(value is { } date ? (TDate)(object)date.Date : default!);
    }

    public AppDateEdit()
    {
    }

    /// <summary>
    /// The digits of each group in order, with no separators.
    /// </summary>
    private static string? ToDigits(DateTime? value) => ToDigits(value, Groups);

    /// <summary>
    /// Each group uses its own format specifier, so "dd" and "MM" keep leading zeros.
    /// </summary>
    internal static string? ToDigits(DateTime? value, string[] groups) =>
        value is { } date
            ? string.Concat(groups.Select(g => date.ToString(g, System.Globalization.CultureInfo.InvariantCulture)))
            : null;

    /// <summary>
    /// The date in the groups' order with leading zeros, joined by slashes.
    /// </summary>
    private static string? ToText(DateTime? value) => ToShortText(value, Groups);

    internal static string? ToShortText(DateTime? value, string[] groups)
    {
        if (value is not { } date)
        {
            return null;
        }

        // A bare "/" is the date-separator specifier in .NET format strings, so each is quoted to
        // give a literal slash.
        var pattern = string.Join("/", groups).Replace("/", "'/'");
        return date.ToString(pattern, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The date with the month abbreviated, shown under the calendar.
    /// </summary>
    private static string ToLongText(DateTime value) => ToLongText(value, Groups);

    internal static string ToLongText(DateTime value, string[] groups)
    {
        // "MM" becomes "MMM", the abbreviated month name of the invariant culture.
        var pattern = string.Join("'/'", groups.Select(g => g == "MM" ? "MMM" : g));
        return value.ToString(pattern, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Falls back to the default day when Date is null or unset, so the calendar always has a
    /// selection.
    /// </summary>
    private DateTime CalendarDate => AsDateTime(Date) is { } date && !IsUnset(date) ? date : DefaultDate(MinDate, MaxDate, ClientTime.Today);

    /// <summary>
    /// Turns what is typed into a date. Nothing is today, and a signed number of up to three digits is that many days from the current date or today. Four digits are the non-year groups with the current year; other digits follow the groups in order. Otherwise the culture's short date, two or three numbers with any separator, and a loose culture parse are tried in turn. Years stay between 1900 and 2100.
    /// </summary>
    internal static bool TryParseEntry(string? typed, DateTime? current, DateTime today, string[] groups, string separator, System.Globalization.CultureInfo culture, out DateTime date)
    {
        date = default;
        var entry = (typed ?? string.Empty).Trim();
        // Empty input means today; OnTextChanged handles blanks itself before calling this.
        if (entry.Length == 0)
        {
            date = today.Date;
            return true;
        }

        // One to three digits, optionally signed, are a day offset: "+7" is seven days after the
        // base and "5" is five days after it, not the fifth of a month.
        if (System.Text.RegularExpressions.Regex.IsMatch(entry, @"^[+-]?\d{1,3}$"))
        {
            date = (current ?? today).Date.AddDays(int.Parse(entry, System.Globalization.CultureInfo.InvariantCulture));
            return date.Year is >= 1900 and <= 2100;
        }

        // The non-year groups in their order, used when the year is left off.
        var months = groups.Where(g => g[0] != 'y').ToArray();

        // a month and day number, optionally with a year glued on
        var year = today.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
        // Four digits are the day and month with the current year appended; other lengths follow
        // the groups, so with dd, MM, yyyy the entry "150324" reads day 15, month 3 and year 2000
        // + 24.
        if (entry.All(char.IsDigit))
        {
            if (entry.Length == 4)
            {
                // a day and month without the year
                return TryParseDigits(entry + year, [.. months, "yyyy"], out date);
            }
            return TryParseDigits(entry, groups, out date);
        }

        // The culture's own short date is tried exactly before looser forms.
        if (DateTime.TryParseExact(entry, culture.DateTimeFormat.ShortDatePattern, culture, System.Globalization.DateTimeStyles.None, out var shortDate))
        {
            date = shortDate.Date;
            return date.Year is >= 1900 and <= 2100;
        }

        // separators vary, a dash or a dot may arrive in place of a slash
        var parts = entry.Split(['/', '-', '.', ' ', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Two numeric parts get the current year added; three follow the groups; any other count
        // fails without trying the loose parse.
        if (parts.All(p => p.All(char.IsDigit)))
        {
            return parts.Length switch
            {
                2 => TryParseText(string.Join(separator, parts) + separator + year, [.. months, "yyyy"], separator, out date),
                3 => TryParseText(string.Join(separator, parts), groups, separator, out date),
                _ => false,
            };
        }

        // The last resort; any time in the result is dropped.
        if (DateTime.TryParse(entry, culture, System.Globalization.DateTimeStyles.None, out var loose))
        {
            date = loose.Date;
            return date.Year is >= 1900 and <= 2100;
        }

        return false;
    }

    /// <summary>
    /// The date's groups joined by the separator.
    /// </summary>
    internal static string? ToText(DateTime? value, string[] groups, string separator) =>
        value is { } date
            ? string.Join(separator, groups.Select(g => date.ToString(g, System.Globalization.CultureInfo.InvariantCulture)))
            : null;

    /// <summary>
    /// Reads one part per group between separators, in the groups' order. Each part must be digits no longer than its group, and a four digit year needs four digits unless it comes last and is given as two. Rejects years outside 1900 to 2100, bad months and days past the month.
    /// </summary>
    internal static bool TryParseText(string text, string[] groups, string separator, out DateTime date)
    {
        date = default;
        var typed = text.Trim();
        // With no separator present, the whole text is read as fixed-width digits.
        if (string.IsNullOrEmpty(separator) || !typed.Contains(separator))
        {
            // no separator, so the digits follow the groups in order
            return TryParseDigits(typed, groups, out date);
        }

        var parts = typed.Split(separator);
        // One part per group, so a missing or extra part fails.
        if (parts.Length != groups.Length)
        {
            return false;
        }

        int day = 0, month = 0, year = 0;
        for (var i = 0; i < groups.Length; i++)
        {
            var part = parts[i];
            var group = groups[i];

            // a four digit year may be written with two digits when it comes last
            var shortYear = group == "yyyy" && ShortYearAllowed(groups) && part.Length == 2;
            // "dd" and "MM" accept one or two digits; "yyyy" needs four, or two only when it is
            // the last group.
            if (part.Length == 0 || part.Length > group.Length || !part.All(char.IsDigit) || group == "yyyy" && part.Length != 4 && !shortYear)
            {
                return false;
            }

            var number = int.Parse(part, System.Globalization.CultureInfo.InvariantCulture);
            switch (group[0])
            {
                case 'd':
                    day = number;
                    break;
                case 'M':
                    month = number;
                    break;
                default:
                    // A two-digit year always lands from 2000 on, so "99" becomes 2099.
                    year = group == "yy" || shortYear ? 2000 + number : number;
                    break;
            }
        }

        // Year and month are checked before DaysInMonth, and the short-circuit keeps it from
        // throwing on a bad month.
        if (year is < 1900 or > 2100 || month is < 1 or > 12 || day is < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return false;
        }

        date = new DateTime(year, month, day);
        return true;
    }

    /// <summary>
    /// Reads the digits group by group in order; a last four digit year may be given as two. Rejects leftover digits, years outside 1900 to 2100, bad months and days past the month.
    /// </summary>
    internal static bool TryParseDigits(string digits, string[] groups, out DateTime date)
    {
        date = default;
        if (!digits.All(char.IsDigit))
        {
            return false;
        }

        var day = 0;
        var month = 0;
        var year = 0;
        var index = 0;
        foreach (var group in groups)
        {
            var length = group.Length;
            // A last "yyyy" group takes two digits only when exactly two remain.
            if (group == "yyyy" && ShortYearAllowed(groups) && digits.Length - index == 2)
            {
                length = 2;
            }
            // Too few digits for a group fails instead of reading past the end.
            if (index + length > digits.Length)
            {
                return false;
            }
            // Each group takes a fixed width, so "dd" always takes two digits and "5" alone cannot
            // be a day here.
            var number = int.Parse(digits.AsSpan(index, length), System.Globalization.CultureInfo.InvariantCulture);
            index += length;
            switch (group[0])
            {
                case 'd':
                    day = number;
                    break;
                case 'M':
                    month = number;
                    break;
                default:
                    // Any two-digit year, from "yy" or a shortened "yyyy", is read as 2000 plus
                    // the number.
                    year = length == 2 ? 2000 + number : number;
                    break;
            }
        }

        // Leftover digits fail, and the order of the checks keeps DaysInMonth from throwing.
        if (index != digits.Length
            || year is < 1900 or > 2100
            || month is < 1 or > 12
            || day is < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return false;
        }

        date = new DateTime(year, month, day);
        return true;
    }
}
