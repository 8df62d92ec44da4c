// Shared by the DevExpress stand-in: turns a value into the text a grid cell or report field shows, given a
// display format written either as a format string ("N2", "d") or as a composite one ("{0:N2}").
using System.Globalization;

namespace DevExpress;

internal static class Formatting
{
    public static string Display(object? value, string? format)
    {
        if (value is null) return string.Empty;
        var culture = CultureInfo.CurrentCulture;
        if (!string.IsNullOrEmpty(format))
        {
            if (format.Contains('{'))
                return string.Format(culture, format, value);
            if (value is IFormattable formattable)
                return formattable.ToString(format, culture);
        }
        return value switch
        {
            DateTime { TimeOfDay.Ticks: 0 } date => date.ToString("d", culture),
            DateTime date => date.ToString("g", culture),
            DateOnly date => date.ToString("d", culture),
            bool b => b ? "Yes" : "No",
            IFormattable f => f.ToString(null, culture),
            _ => value.ToString() ?? string.Empty,
        };
    }
}
