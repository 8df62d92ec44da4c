// Stands in for the DevExpress.Blazor.RichEdit document API the Documents page reads, and the
// DevExpress.Blazor.Office document format: the document's plain text (paragraphs joined by line
// breaks), an interval of it, and a selection at a position.
namespace DevExpress.Blazor.Office
{
    public enum DocumentFormat { OpenXml, Rtf, PlainText, Html }
}

namespace DevExpress.Blazor.RichEdit
{
    public enum ViewType { PrintLayout, Simple }

    public enum BarMode { Ribbon, Toolbar, None }

    public sealed class Document
    {
        internal Document(string text) => Text = text;

        internal string Text { get; }

        public Task<Interval> GetIntervalAsync() => Task.FromResult(new Interval(0, Text.Length));

        public Task<TextSpan> GetTextSpanAsync(Interval interval)
        {
            var start = Math.Clamp(interval.Start, 0, Text.Length);
            var length = Math.Clamp(interval.Length, 0, Text.Length - start);
            return Task.FromResult(new TextSpan(interval, Text.Substring(start, length)));
        }
    }

    public readonly record struct Interval(int Start, int Length);

    public sealed class TextSpan
    {
        internal TextSpan(Interval interval, string text)
        {
            Interval = interval;
            Text = text;
        }

        public Interval Interval { get; }
        public string Text { get; }
    }

    public sealed class Selection
    {
        public Selection(Document document, int position) : this(document, new Interval(position, 0)) { }

        public Selection(Document document, Interval interval)
        {
            Document = document;
            Interval = interval;
        }

        public Document Document { get; }
        public Interval Interval { get; }
    }
}
