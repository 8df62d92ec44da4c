/*
 * Supplies the culture, mask character and day, month and year field order for date entry. Each
 * getter asks its optional source delegate first and falls back to the stored value, so a host can
 * swap values per request without setting globals.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Best.Controls;

public static class DateEntryFormat
{
    private static CultureInfo culture = CultureInfo.CurrentCulture;
    private static char maskChar = '_';

    public static CultureInfo Culture
    {
        // A source that returns null falls through to the stored culture, which the setter keeps
        // non-null.
        get => CultureSource?.Invoke() ?? culture;
        set => culture = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static Func<CultureInfo> CultureSource { get; set; }

    public static Func<char?> MaskCharSource { get; set; }

    public static char MaskChar
    {
        get => MaskCharSource?.Invoke() ?? maskChar;
        set => maskChar = value;
    }

    public static string Separator => Culture.DateTimeFormat.DateSeparator;

    public static string[] Groups => NormalizeGroups(Culture.DateTimeFormat.ShortDatePattern);

    internal static string[] NormalizeGroups(string pattern)
    {
        // Splits on common separators, keeps d, M and y tokens and widens them, so "M/d/yyyy"
        // gives MM, dd, yyyy and "dd.MM.yy" gives dd, MM, yy; any other count of groups falls back
        // to day, month, year.
        var groups = pattern
            .Split(['/', '-', '.', ' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length > 0 && p[0] is 'd' or 'M' or 'y')
            .Select(g => g[0] == 'y' ? g.Length >= 3 ? "yyyy" : "yy" : new string(g[0], 2))
            .ToArray();
        return groups.Length == 3 ? groups : ["dd", "MM", "yyyy"];
    }
}
