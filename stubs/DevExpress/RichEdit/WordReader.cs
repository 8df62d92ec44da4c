// Part of the rich-text viewer stand-in: reads a .docx (with the DocumentFormat.OpenXml package) into its
// paragraphs in order, each with its heading level (0 for body text), its text and, for tables, its place.
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DevExpress.Blazor.RichEdit;

internal sealed record WordParagraph(int Level, string Text, int Start, bool Bold, bool Italic, int Table = -1, int Row = -1, int Cell = -1);

internal static class WordReader
{
    public static List<WordParagraph> Read(byte[] content)
    {
        using var stream = new MemoryStream(content);
        using var document = WordprocessingDocument.Open(stream, false);
        var styles = document.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Elements<Style>()
            .Where(s => s.StyleId?.Value is not null)
            .ToDictionary(s => s.StyleId!.Value!, s => s.StyleName?.Val?.Value ?? s.StyleId!.Value!) ?? new();
        var body = document.MainDocumentPart?.Document?.Body;
        var result = new List<WordParagraph>();
        var position = 0;
        var tables = 0;
        if (body is null) return result;

        void Add(Paragraph paragraph, int table, int row, int cell)
        {
            // Only text runs, tabs and breaks give characters here. Images and other non-text
            // content add nothing, unlike the DevExpress rich-text editor, which shows them in the
            // document.
            var text = string.Concat(paragraph.Descendants().Select(e => e switch
            {
                Text t => t.Text,
                TabChar => "\t",
                Break => "\n",
                _ => string.Empty,
            }));
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var styleName = styleId is null ? string.Empty : styles.GetValueOrDefault(styleId, styleId);
            var level = LevelOf(styleName) ?? LevelOf(styleId ?? string.Empty) ?? 0;
            var runs = paragraph.Elements<Run>().ToList();
            var bold = runs.Count > 0 && runs.All(r => r.RunProperties?.Bold is not null);
            var italic = runs.Count > 0 && runs.All(r => r.RunProperties?.Italic is not null);
            result.Add(new WordParagraph(level, text, position, bold, italic, table, row, cell));
            position += text.Length + 1;
        }

        foreach (var block in body.ChildElements)
        {
            if (block is Paragraph paragraph)
            {
                Add(paragraph, -1, -1, -1);
            }
            else if (block is Table table)
            {
                var rowIndex = 0;
                foreach (var row in table.Elements<TableRow>())
                {
                    var cellIndex = 0;
                    foreach (var cell in row.Elements<TableCell>())
                    {
                        foreach (var inner in cell.Elements<Paragraph>()) Add(inner, tables, rowIndex, cellIndex);
                        cellIndex++;
                    }
                    rowIndex++;
                }
                tables++;
            }
        }
        return result;
    }

    /// <summary>1 for "Title" and "heading 1", 2 for "heading 2" and so on; null for body text.</summary>
    private static int? LevelOf(string style)
    {
        var name = style.Replace(" ", string.Empty).ToLowerInvariant();
        if (name == "title") return 1;
        if (name.StartsWith("heading") && int.TryParse(name["heading".Length..], out var level)) return Math.Clamp(level, 1, 6);
        return null;
    }
}
