// Stands in for System.Drawing.Font and System.Drawing.FontStyle of System.Drawing.Common, whose GDI+
// backend only runs on Windows: the reports name fonts with them, and the report stand-in draws them.
namespace System.Drawing;

/// <summary>A font by family name, size in points and style; nothing is loaded until a report draws it.</summary>
public sealed class Font : IDisposable
{
    public Font(string familyName, float emSize) : this(familyName, emSize, FontStyle.Regular) { }

    public Font(string familyName, float emSize, FontStyle style)
    {
        Name = familyName;
        Size = emSize;
        Style = style;
    }

    public string Name { get; }
    public float Size { get; }
    public FontStyle Style { get; }
    public bool Bold => (Style & FontStyle.Bold) != 0;
    public bool Italic => (Style & FontStyle.Italic) != 0;

    public void Dispose() { }
}

[Flags]
public enum FontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikeout = 8,
}
