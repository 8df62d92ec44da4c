// Shared by the DevExpress stand-in: writes a one-sheet .xlsx (header row, then the rows) for the grid's
// Excel export, with the DocumentFormat.OpenXml package.
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DevExpress;

internal static class Xlsx
{
    public static byte[] Write(IReadOnlyList<string> headers, IReadOnlyList<List<object?>> rows, IReadOnlyList<string?> formats)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            var sheetPart = workbook.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            data.Append(Row(headers.Cast<object?>().ToList(), null));
            foreach (var row in rows)
                data.Append(Row(row, formats));
            sheetPart.Worksheet = new Worksheet(data);
            var sheets = workbook.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet { Id = workbook.GetIdOfPart(sheetPart), SheetId = 1, Name = "Sheet1" });
            workbook.Workbook.Save();
        }
        return stream.ToArray();
    }

    private static Row Row(List<object?> values, IReadOnlyList<string?>? formats)
    {
        var row = new Row();
        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            // Only these numeric types become number cells, and they get no column format. Dates
            // and all other values become inline text from Formatting.Display, unlike the
            // DevExpress export, which keeps dates as dates.
            row.Append(value switch
            {
                int or long or short or decimal or double or float => new Cell
                {
                    DataType = CellValues.Number,
                    CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)!),
                },
                _ => new Cell
                {
                    DataType = CellValues.InlineString,
                    InlineString = new InlineString(new Text(Formatting.Display(value, formats?[i]))),
                },
            });
        }
        return row;
    }
}
