using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace Best.Data;

/// <summary>
/// How long the software's own database copies are kept. Five years is the
/// floor — the Settings value can go higher, never below.
/// </summary>
public static class BackupRetention
{
    public const int MinimumYears = 5;
    public const string Setting = "Backup:RetentionYears";

    public static int Years(IConfiguration? configuration)
        => Math.Max(MinimumYears, configuration?.GetValue<int?>(Setting) ?? MinimumYears);

    // "Best_20260303_081237.bak" -> when it was taken, not when its file time got touched.
    public static DateTime TakenOn(string fileName, DateTime fileTime)
    {
        var match = Regex.Match(fileName, @"(\d{8})_(\d{6})");
        return match.Success && DateTime.TryParseExact(match.Groups[1].Value + match.Groups[2].Value,
                   "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out var taken)
            ? taken
            : fileTime;
    }

    public static DateTime KeepUntil(DateTime takenOn, int years) => takenOn.AddYears(years);

    /// <summary>
    /// Deletion is allowed from the exact moment the period ends, e.g. taken 2020-03-03 08:12 with
    /// 5 years gives 2025-03-03 08:12.
    /// </summary>
    public static bool MayBeDeleted(DateTime takenOn, int years, DateTime now)
        => now >= KeepUntil(takenOn, years);
}

/// <summary>
/// The outcome of an operation on one database; a failure carries its message.
/// </summary>
public record DatabaseOperationResult(string DatabaseName, bool Success, string? ErrorMessage = null);
