using System.Globalization;

namespace Best.Dashboard;

/// <summary>
/// One module's band on the office home page as on a day: its headline figures and the notes of
/// what is coming up.
/// </summary>
public sealed record ModuleSnapshot(string Module, DateTime AsOn, IReadOnlyList<SnapshotCard> Cards,
    IReadOnlyList<SnapshotNote> ComingUp)
{
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>A rupee amount in whole rupees with Indian grouping: "₹ 1,25,000".</summary>
    public static string Money(decimal amount) =>
        (amount < 0 ? "-₹ " : "₹ ") + Math.Abs(amount).ToString("N0", India);

    /// <summary>
    /// How a figure compares with another, in words: "12% above last month". Null when there is
    /// nothing to compare with.
    /// </summary>
    public static string? Against(decimal value, decimal baseline, string label)
    {
        if (baseline <= 0) return null;
        var percent = (int)Math.Round((value - baseline) * 100 / baseline, MidpointRounding.AwayFromZero);
        return percent switch
        {
            0 => $"in line with {label}",
            > 0 => $"{percent}% above {label}",
            _ => $"{-percent}% below {label}"
        };
    }

    /// <summary>The month's total if the rest of the month goes as it has so far.</summary>
    public static decimal MonthProjection(decimal monthToDate, DateTime today) =>
        monthToDate / today.Day * DateTime.DaysInMonth(today.Year, today.Month);
}

/// <summary>A headline figure: its label, value, a line under it, its tone, where it links and its icon.</summary>
public sealed class SnapshotCard(string label, string value, string? sub, SnapshotTone tone, string? href,
    string? icon = null)
{
    public string Label { get; } = label;
    public string Value { get; } = value;
    public string? Sub { get; } = sub;
    public SnapshotTone Tone { get; } = tone;
    public string? Href { get; } = href;
    public string? Icon { get; } = icon;
}

/// <summary>A line of what is coming up, with its tone and where it links.</summary>
public sealed record SnapshotNote(string Text, SnapshotTone Tone, string? Href = null);
