using System.Globalization;

namespace Best.Mobile.Core.Model;

/// <summary>Dates as people type and read them: shown in the product's date pattern, read back in the
/// order that pattern puts day, month and year, or as a number of days from a reference date (1 for
/// tomorrow).</summary>
public static class DateEntry
{
    private static readonly char[] Separators = ['-', '/', '.', ' ', ','];

    /// <summary>A date in the product's pattern; empty for none.</summary>
    public static string Show(DateTime? date) => Values.ShortDate(date);

    /// <summary>The date written out, weekday included.</summary>
    public static string ShowLong(DateTime date) => date.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>No date at all, or the empty DateTime a missing value reads as.</summary>
    public static bool IsUnset(DateTime? date) => date is null || date.Value.Date == DateTime.MinValue.Date;

    /// <summary>Today, brought inside the allowed range.</summary>
    public static DateTime DefaultDate(DateTime? min, DateTime? max, DateTime today)
    {
        var date = today.Date;
        if (max is { } last && date > last.Date) date = last.Date;
        if (min is { } first && date < first.Date) date = first.Date;
        return date;
    }

    /// <summary>The order of day, month and year in a pattern, and the separator it puts between them.</summary>
    public static (IReadOnlyList<string> Order, char Separator) Layout(string pattern)
    {
        var order = new List<string>();
        foreach (var c in pattern)
        {
            var part = char.ToLowerInvariant(c) switch { 'd' => "Day", 'm' => "Month", 'y' => "Year", _ => null };
            if (part is not null && !order.Contains(part)) order.Add(part);
        }
        foreach (var part in new[] { "Day", "Month", "Year" })
            if (!order.Contains(part)) order.Add(part);
        var separator = pattern.FirstOrDefault(c => Separators.Contains(c));
        return (order, separator == '\0' ? '-' : separator);
    }

    /// <summary>Reads typed text as a date: a whole number is that many days after
    /// <paramref name="relativeTo"/> (or today); anything else is read in the product's pattern, a
    /// month by number or name, and a missing year is this year.</summary>
    public static bool TryParse(string? text, DateTime? relativeTo, DateTime today, out DateTime value)
    {
        value = default;
        var typed = (text ?? string.Empty).Trim();
        if (typed.Length == 0) return false;

        if (int.TryParse(typed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var days) && Math.Abs(days) < 10000)
        {
            value = (relativeTo ?? today).Date.AddDays(days);
            return true;
        }
        if (DateTime.TryParseExact(typed, AppFormats.DatePattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact)
            || DateTime.TryParseExact(typed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exact))
        {
            value = exact.Date;
            return true;
        }

        var pieces = typed.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        if (pieces.Length is < 2 or > 3) return false;
        var (order, _) = Layout(AppFormats.DatePattern);
        int day = 0, month = 0, year = today.Year;
        for (var i = 0; i < pieces.Length; i++)
        {
            var piece = pieces[i];
            switch (order[i])
            {
                case "Day" when int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out var d):
                    day = d;
                    break;
                case "Month":
                    month = int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out var m) ? m : MonthOf(piece);
                    break;
                case "Year" when int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out var y):
                    year = piece.Length <= 2 ? 2000 + y : y;
                    break;
                default:
                    return false;
            }
        }
        if (year is < 1 or > 9999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        value = new DateTime(year, month, day);
        return true;
    }

    /// <summary>A month named in full or by its first three letters; 0 when it is none.</summary>
    private static int MonthOf(string name)
    {
        var names = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
        for (var i = 0; i < 12; i++)
            if (name.Length >= 3 && names[i].StartsWith(name, StringComparison.OrdinalIgnoreCase))
                return i + 1;
        return 0;
    }
}

/// <summary>The start dates a field's default text names.</summary>
public static class DateDefaults
{
    /// <summary>"month-start" or "month-end" of the month of <paramref name="today"/>; null for any other text.</summary>
    public static DateTime? For(string? text, DateTime today) => text?.Trim().ToLowerInvariant() switch
    {
        "month-start" => new DateTime(today.Year, today.Month, 1),
        "month-end" => new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)),
        _ => null,
    };
}

/// <summary>How much of a twelve-column form row a field gets.</summary>
public static class FormSpans
{
    /// <summary>At least the span asked for, and wide enough that no field is narrower than
    /// <paramref name="minFieldWidth"/>: the row holds as many fields as fit, and a field takes its
    /// share of the twelve columns. Before the width is known the span stands.</summary>
    public static int SpanFor(double inner, int span, double minFieldWidth)
    {
        if (inner <= 0 || minFieldWidth <= 0) return Math.Clamp(span, 1, 12);
        var fit = Math.Clamp((int)Math.Floor(inner / minFieldWidth), 1, 12);
        return Math.Clamp(Math.Max(span, (int)Math.Ceiling(12d / fit)), 1, 12);
    }
}
