namespace Best.Controls;

/// <summary>
/// Strongly typed preview model for a selected CSV import file.
/// </summary>
public sealed record CsvImportPreview(
    string FileName,
    IReadOnlyList<string> Columns,
    IReadOnlyList<CsvImportRow> Rows,
    int AcceptedRows)
{
    /// <summary>
    /// Counts every row flagged with a problem; this is recomputed on each read, so a large preview
    /// walks all rows each time.
    /// </summary>
    public int ProblemRows => Rows.Count(r => r.HasProblem);
}
