namespace Best.Api.Contracts;

/// <summary>A report as the API sends it: its title, the headline figures and its tables, every value preformatted.</summary>
public sealed record ReportDto(string Title, IReadOnlyList<ReportFigure> Figures, IReadOnlyList<ReportTable> Tables);

/// <summary>One table of a report: a flag per column says whether it is right-aligned; each row holds one text per column.</summary>
public sealed record ReportTable(
    string Title,
    IReadOnlyList<string> Columns,
    IReadOnlyList<bool> RightAligned,
    IReadOnlyList<IReadOnlyList<string>> Rows);
