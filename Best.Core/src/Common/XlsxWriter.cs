/*
 * Builds an .xlsx workbook in memory from sheet descriptions and returns its bytes. Each sheet
 * becomes a worksheet part whose rows are the header, then the data rows, then the optional totals
 * row. The runtime type of each value picks the cell kind and one of five shared cell formats set
 * up by Styles, so numbers and dates stay numeric in Excel.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Best.Core.Common;

/// <summary>One sheet of a workbook: its name, a bold header row, the rows and an optional bold totals row.</summary>
public sealed class XlsxSheet(string name, string[] headers)
{
    public string Name { get; } = name;
    public string[] Headers { get; } = headers;
    public List<object?[]> Rows { get; } = [];
    public object?[]? Totals { get; set; }
}

/// <summary>
/// Writes sheets as an Excel workbook (.xlsx): numbers as numbers (amounts with two decimals),
/// dates as dates, yes/no for flags and text as text.
/// </summary>
public static class XlsxWriter
{
    /// <summary>
    /// Indices into the CellFormats list built by Styles, in its order, where 0 is the default
    /// format. Reordering that list changes what these mean.
    /// </summary>
    private const uint Bold = 1, Date = 2, Amount = 3, BoldAmount = 4;

    public static byte[] Write(IEnumerable<XlsxSheet> sheets)
    {
        using var memory = new MemoryStream();
        // The document must be disposed before ToArray runs, because disposing writes the package
        // into the stream.
        using (var document = SpreadsheetDocument.Create(memory, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook(new Sheets());
            workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = Styles();
            // Sheet ids count up from 1 in the order the sheets are enumerated.
            uint id = 1;
            foreach (var sheet in sheets)
            {
                var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                data.Append(Row(sheet.Headers, bold: true));
                foreach (var row in sheet.Rows) data.Append(Row(row, bold: false));
                if (sheet.Totals is { } totals) data.Append(Row(totals, bold: true));
                sheetPart.Worksheet = new Worksheet(data);
                workbookPart.Workbook.Sheets!.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(sheetPart),
                    SheetId = id++,
                    Name = SheetName(sheet.Name)
                });
            }
        }
        return memory.ToArray();
    }

    private static Row Row(IEnumerable<object?> values, bool bold)
    {
        var row = new Row();
        foreach (var value in values) row.Append(Cell(value, bold));
        return row;
    }

    /// <summary>
    /// Cells get no reference, so a cell's column follows from its position in the row, and a null
    /// still takes its place as an empty cell. Convert.ToDecimal throws on NaN, infinity or a
    /// double beyond decimal's range.
    /// </summary>
    private static Cell Cell(object? value, bool bold) => value switch
    {
        null => new Cell(),
        decimal or double or float => new Cell { CellValue = new CellValue(Convert.ToDecimal(value)), DataType = CellValues.Number, StyleIndex = bold ? BoldAmount : Amount },
        int or long or short => new Cell { CellValue = new CellValue(Convert.ToDecimal(value)), DataType = CellValues.Number, StyleIndex = bold ? Bold : 0 },
        DateTime date => new Cell { CellValue = new CellValue(date.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture)), StyleIndex = Date },
        DateOnly day => new Cell { CellValue = new CellValue(day.ToDateTime(TimeOnly.MinValue).ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture)), StyleIndex = Date },
        bool flag => Text(flag ? "Yes" : "No", bold),
        _ => Text(value.ToString() ?? string.Empty, bold)
    };

    private static Cell Text(string text, bool bold) =>
        new(new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve })) { DataType = CellValues.InlineString, StyleIndex = bold ? Bold : 0 };

    /// <summary>Excel's rule: at most 31 characters, none of []:*?/\.</summary>
    private static string SheetName(string name)
    {
        // Example: "Q1/Q2 [draft]" becomes "Q1 Q2  draft". A name made only of these characters or
        // spaces falls back to "Sheet".
        var clean = new string(name.Select(c => "[]:*?/\\".Contains(c) ? ' ' : c).ToArray()).Trim();
        return clean.Length == 0 ? "Sheet" : clean[..Math.Min(31, clean.Length)];
    }

    private static Stylesheet Styles() => new(
        new Fonts(new Font(), new Font(new Bold())),
        new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
        new Borders(new Border()),
        new CellFormats(
            new CellFormat(),
            new CellFormat { FontId = 1, ApplyFont = true },
            new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true },
            new CellFormat { NumberFormatId = 4, ApplyNumberFormat = true },
            new CellFormat { NumberFormatId = 4, ApplyNumberFormat = true, FontId = 1, ApplyFont = true }));
}
