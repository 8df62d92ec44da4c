using Accounting.Models;

namespace Accounting.Services;

/// <summary>
/// Carries the message it is given and nothing else.
/// </summary>
public sealed class FinancialYearException(string message) : Exception(message);

public static partial class FinancialYearRules
{
    /// <summary>The year's name from its dates - one year a single number (2026), two a range (2026-27).</summary>
    public static string SuggestName(DateTime start, DateTime end) =>
        start.Year == end.Year ? start.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture)
                               : $"{start.Year:0000}-{end.Year % 100:00}";

    /// <summary>A year-shaped name (2026, 2026-27, 2026/27) has to agree with its dates. Names made up of
    /// anything else ("Audit batch") don't claim a year and are left alone.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\d{4})(?:\s*[-/]\s*(\d{2}|\d{4}))?$")]
    private static partial System.Text.RegularExpressions.Regex YearLikeName();

    /// <summary>
    /// Returns a message when a year-shaped name disagrees with the dates, otherwise null. Bad date
    /// order is reported elsewhere, so it returns null here.
    /// </summary>
    public static string? NameDatesProblem(string? name, DateTime start, DateTime end)
    {
        System.Text.RegularExpressions.Match match = YearLikeName().Match(name?.Trim() ?? string.Empty);
        if (!match.Success || end.Date <= start.Date)
            return null;
        int startYear = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        int endYear = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : startYear;
        if (match.Groups[2].Success && match.Groups[2].Value.Length == 2)      // 2026-27 - a two-digit second year
        {
            // Takes the century from the first year: 2026-27 gives 2027; 2099-00 gives 2000, and
            // then 2100 by the step below.
            endYear = startYear / 100 * 100 + endYear;
            if (endYear < startYear)
                endYear += 100;
        }
        // Only the calendar years are compared, not the months.
        if (startYear == start.Year && endYear == end.Year)
            return null;
        return $"The name {name!.Trim()} does not match the dates: {start:d} to {end:d} is the financial year {SuggestName(start, end)}. Change the name or the dates.";
    }

    /// <summary>Why a set of dates can't become a financial year, or an empty list when it can.
    /// <paramref name="existing"/> is every year already known, whose names and dates a new year
    /// must not repeat or overlap.</summary>
    public static List<string> Problems(string? name, DateTime start, DateTime end,
        IEnumerable<FinancialYear> existing, string databasePrefix)
    {
        var problems = new List<string>();
        string trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            problems.Add("Give the year a name, such as 2026-27.");
        else
        {
            if (trimmed.Length > 20)
                problems.Add("The name can be at most 20 characters.");
            // The name becomes part of the database name, so it has to give a usable name that is
            // longer than the prefix alone.
            string dbName = YearDatabaseNames.For(databasePrefix, trimmed);
            if (!YearDatabaseNames.IsSafe(dbName) || dbName.Length == databasePrefix.Length)
                problems.Add("The name must contain letters or digits - it becomes part of the database name.");
            // Names that differ only in case, or that map to the same database name, count as the
            // same year.
            if (existing.Any(y => string.Equals(y.Name, trimmed, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(y.DatabaseName, dbName, StringComparison.OrdinalIgnoreCase)))
                problems.Add($"A financial year named {trimmed} already exists.");
        }
        if (end.Date <= start.Date)
            problems.Add("The year must end after it starts.");
        else if ((end.Date - start.Date).TotalDays > 366)
            problems.Add("A financial year cannot be longer than a year.");
        string? mismatch = NameDatesProblem(trimmed, start, end);
        if (mismatch is not null)
            problems.Add(mismatch);
        // Inclusive at both ends: a year that starts on another's end date overlaps it. Only the
        // first overlap is reported.
        FinancialYear? overlap = existing.FirstOrDefault(y => start.Date <= y.EndDate.Date && end.Date >= y.StartDate.Date);
        if (overlap is not null)
            problems.Add($"The dates overlap the financial year {overlap.Name} ({overlap.StartDate:d} to {overlap.EndDate:d}).");
        return problems;
    }
}
