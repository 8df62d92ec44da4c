// Stands in for the DevExpress.Drawing types the reports set: fonts (also taken from a System.Drawing.Font),
// page margins and paper kinds.
using System.Globalization;

namespace DevExpress.Drawing
{
    [Flags]
    public enum DXFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

    public sealed class DXFont
    {
        public DXFont(string familyName, float emSize) : this(familyName, emSize, DXFontStyle.Regular) { }

        /// <summary>
        /// No unit can be given, so Size is always taken as points, whereas the real DXFont also
        /// has a constructor that takes a DXGraphicsUnit.
        /// </summary>
        public DXFont(string familyName, float emSize, DXFontStyle style)
        {
            Name = familyName;
            Size = emSize;
            Style = style;
        }

        public string Name { get; }
        /// <summary>The size in points.</summary>
        public float Size { get; }
        public DXFontStyle Style { get; }
        public bool Bold => (Style & DXFontStyle.Bold) != 0;
        public bool Italic => (Style & DXFontStyle.Italic) != 0;
        public bool Underline => (Style & DXFontStyle.Underline) != 0;

        public static implicit operator DXFont?(System.Drawing.Font? font) =>
            font is null ? null : new DXFont(font.Name, font.Size, (DXFontStyle)(int)font.Style);

        public override string ToString() =>
            string.Create(CultureInfo.InvariantCulture, $"{Name}, {Size}pt, {Style}");

        internal static DXFont Parse(string text)
        {
            var parts = text.Split(',', StringSplitOptions.TrimEntries);
            var size = float.Parse(parts[1].Replace("pt", ""), CultureInfo.InvariantCulture);
            var style = parts.Length > 2 ? Enum.Parse<DXFontStyle>(parts[2]) : DXFontStyle.Regular;
            return new DXFont(parts[0], size, style);
        }
    }

    /// <summary>Page margins in hundredths of an inch.</summary>
    public sealed class DXMargins
    {
        public DXMargins() : this(100, 100, 100, 100) { }

        public DXMargins(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }

        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Left}, {Right}, {Top}, {Bottom}");

        internal static DXMargins Parse(string text)
        {
            var v = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new DXMargins(v[0], v[1], v[2], v[3]);
        }
    }
}

namespace DevExpress.Drawing.Printing
{
    /// <summary>
    /// Only five kinds are listed, keeping the numbers PaperKind gives them; the real DXPaperKind
    /// has many more, such as Custom and Executive.
    /// </summary>
    public enum DXPaperKind { Letter = 1, Legal = 5, A5 = 11, A4 = 9, A3 = 8 }

    internal static class PaperSizes
    {
        /// <summary>Portrait width and height in hundredths of an inch.</summary>
        public static (float Width, float Height) Of(DXPaperKind kind) => kind switch
        {
            DXPaperKind.Letter => (850, 1100),
            DXPaperKind.Legal => (850, 1400),
            DXPaperKind.A5 => (583, 827),
            DXPaperKind.A3 => (1169, 1654),
            _ => (827, 1169),
        };
    }
}
