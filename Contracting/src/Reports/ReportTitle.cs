namespace Contracting.Reports;

/// <summary>
/// Builds the names used when an open report is saved - e.g.
/// 'INVOICE_INV-1_09-06-2026' for an invoice. The parts are joined with '_', characters that are not
/// allowed in a file name are dropped ('/' and '\' become '-'), and the result is kept to 120 characters.
/// </summary>
public static class ReportTitle
{
    /// <summary>
    /// Blank or whitespace parts are skipped, so no doubled '_' appears. For example, Of("INVOICE",
    /// " INV/1 ", "") gives "INVOICE_INV-1".
    /// </summary>
    public static string Of(params string[] parts)
    {
        string title = string.Join("_", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
        foreach (var invalid in Path.GetInvalidFileNameChars())
            title = title.Replace(invalid.ToString(), invalid == '/' || invalid == '\\' ? "-" : string.Empty);
        // Collapses runs of spaces into one space.
        title = string.Join(" ", title.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The cut is trimmed so a 120-character title never ends in a space.
        return title.Length <= 120 ? title : title[..120].TrimEnd();
    }
}
