using System.IO.Compression;
using System.Xml.Linq;

namespace Best.Components.Pages;

/// <summary>
/// Reads a Word document's headings and finds where each one begins in the document's extracted text.
///
/// This works from the Word headings themselves rather than from the text. Matching the heading
/// words against the whole text would also hit the same words wherever they come again in the
/// body, so a heading only counts where it stands as a paragraph of its own, and each one is
/// looked for after the one before it.
/// </summary>
public static class DocumentOutline
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>One heading of the document, <c>Position</c> counted in characters from the start of the text.</summary>
    public sealed record Item(int Level, string Text)
    {
        public int Position { get; set; } = -1;
    }

    /// <summary>The document's headings, in document order.</summary>
    public static List<Item> Read(byte[] docx)
    {
        var items = new List<Item>();

        try
        {
            // A byte array that is not a zip archive throws here, and the catch below then returns
            // an empty list.
            using var archive = new ZipArchive(new MemoryStream(docx), ZipArchiveMode.Read);
            var entry = archive.GetEntry("word/document.xml");
            if (entry is null) return items;

            using var stream = entry.Open();
            var document = XDocument.Load(stream);
            var body = document.Root?.Element(W + "body");

            foreach (var paragraph in body?.Descendants(W + "p") ?? [])
            {
                // Style ids are matched exactly in only these two spellings. Any other heading
                // level or custom style id counts as body text.
                var style = (string?)paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val");
                var level = style switch
                {
                    "Heading1" or "heading1" => 1,
                    "Heading2" or "heading2" => 2,
                    _ => 0
                };
                if (level == 0) continue;

                // WordProcessingML splits a paragraph's text over its runs, so the text of a
                // heading cannot be taken from any one <w:t>.
                var text = string.Concat(paragraph.Descendants(W + "t").Select(t => t.Value)).Trim();
                // A heading that reads "Contents" in any case is skipped, and so is an empty
                // heading.
                if (text.Length > 0 && !string.Equals(text, "Contents", StringComparison.OrdinalIgnoreCase))
                    items.Add(new Item(level, text));
            }
        }
        catch
        {
            // A document that will not open yields the headings read so far.
        }

        return items;
    }

    /// <summary>
    /// Works out where each entry's heading begins in the extracted text.
    /// Entries that cannot be found keep a position of -1.
    /// </summary>
    public static void Locate(IReadOnlyList<Item> items, string text)
    {
        // The search start only moves forward. Each heading is searched for after the previous
        // heading that was found, so the positions found never go backwards.
        var from = 0;
        foreach (var item in items)
        {
            // The position is reset first, so calling this again on the same items leaves no stale
            // position behind.
            item.Position = -1;
            int end;
            // An occurrence that is not a whole paragraph moves the search to just past it. A
            // heading that is never found does not move the start point for the headings after it.
            for (var start = from; (start = text.IndexOf(item.Text, start, StringComparison.Ordinal)) >= 0; start = end)
            {
                end = start + item.Text.Length;
                // A match counts only when a line break, form feed or vertical tab, or the very
                // start or end of the text, stands on both sides of it.
                var atParagraphStart = start == 0 || text[start - 1] is '\n' or '\r' or '\f' or '\v';
                var atParagraphEnd = end >= text.Length || text[end] is '\n' or '\r' or '\f' or '\v';
                if (!atParagraphStart || !atParagraphEnd) continue;

                item.Position = start;
                from = end;
                break;
            }
        }
    }
}
