// Part of the report stand-in: finds TrueType files on the machine for the font families the reports name
// (Arial and the like map to Liberation Sans or DejaVu Sans), hands them to PDFsharp, and measures text
// with them so labels can grow and wrap as they print.
using DevExpress.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace DevExpress.XtraReports.UI;

internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly string[] Folders =
    [
        "/usr/share/fonts", "/usr/local/share/fonts", "/usr/share/fonts/truetype",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
    ];

    // Candidate files for each kind of face, best first: regular, bold, italic, bold italic.
    private static readonly Dictionary<string, string[][]> Families = new()
    {
        ["sans"] =
        [
            ["LiberationSans-Regular.ttf", "arial.ttf", "DejaVuSans.ttf", "FreeSans.ttf"],
            ["LiberationSans-Bold.ttf", "arialbd.ttf", "DejaVuSans-Bold.ttf", "FreeSansBold.ttf"],
            ["LiberationSans-Italic.ttf", "ariali.ttf", "DejaVuSans-Oblique.ttf", "FreeSansOblique.ttf"],
            ["LiberationSans-BoldItalic.ttf", "arialbi.ttf", "DejaVuSans-BoldOblique.ttf", "FreeSansBoldOblique.ttf"],
        ],
        ["serif"] =
        [
            ["LiberationSerif-Regular.ttf", "times.ttf", "DejaVuSerif.ttf", "FreeSerif.ttf"],
            ["LiberationSerif-Bold.ttf", "timesbd.ttf", "DejaVuSerif-Bold.ttf", "FreeSerifBold.ttf"],
            ["LiberationSerif-Italic.ttf", "timesi.ttf", "DejaVuSerif-Italic.ttf", "FreeSerifItalic.ttf"],
            ["LiberationSerif-BoldItalic.ttf", "timesbi.ttf", "DejaVuSerif-BoldItalic.ttf", "FreeSerifBoldItalic.ttf"],
        ],
        ["mono"] =
        [
            ["LiberationMono-Regular.ttf", "cour.ttf", "DejaVuSansMono.ttf", "FreeMono.ttf"],
            ["LiberationMono-Bold.ttf", "courbd.ttf", "DejaVuSansMono-Bold.ttf", "FreeMonoBold.ttf"],
            ["LiberationMono-Italic.ttf", "couri.ttf", "DejaVuSansMono-Oblique.ttf", "FreeMonoOblique.ttf"],
            ["LiberationMono-BoldItalic.ttf", "courbi.ttf", "DejaVuSansMono-BoldOblique.ttf", "FreeMonoBoldOblique.ttf"],
        ],
    };

    private static readonly Lazy<Dictionary<string, string>> Files = new(() =>
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Folders.Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
                files.TryAdd(Path.GetFileName(file), file);
        return files;
    });

    private static readonly object Gate = new();

    /// <summary>Makes PDFsharp find its fonts here; done once, before anything is measured or drawn.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new SystemFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var name = familyName.ToLowerInvariant();
        var kind = name.Contains("mono") || name.Contains("courier") || name.Contains("consol") ? "mono"
            : name.Contains("times") || name.Contains("serif") && !name.Contains("sans") || name.Contains("georgia") ? "serif" : "sans";
        var face = (bold ? 1 : 0) + (italic ? 2 : 0);
        foreach (var candidate in Families[kind][face].Concat(Families["sans"][face]).Concat(Families["sans"][0]))
            if (Files.Value.ContainsKey(candidate))
                return new FontResolverInfo(candidate, bold && !candidate.Contains("Bold") && !candidate.Contains("bd"), false);
        throw new InvalidOperationException("No TrueType font was found for the report (install fonts-liberation or fonts-dejavu-core).");
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(Files.Value[faceName]);
}

/// <summary>Text measured in the report's units (hundredths of an inch).</summary>
internal static class TextMeasure
{
    private static readonly object Gate = new();
    private static XGraphics? context;

    public static XFont ToXFont(DXFont font)
    {
        SystemFontResolver.Install();
        var style = (font.Bold ? XFontStyleEx.Bold : 0) | (font.Italic ? XFontStyleEx.Italic : 0) | (font.Underline ? XFontStyleEx.Underline : 0);
        return new XFont(font.Name, font.Size, style);
    }

    /// <summary>The height of one line of the font, in report units.</summary>
    public static float LineHeight(DXFont font) => font.Size * 1.2f / 0.72f;

    public static float Width(string text, DXFont font)
    {
        lock (Gate)
        {
            var xfont = ToXFont(font);
            context ??= XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return (float)(context.MeasureString(text, xfont).Width / 0.72);
        }
    }

    /// <summary>The lines the text prints as within the width: its own line breaks, and word wrapping where asked.</summary>
    public static List<string> Lines(string text, DXFont font, float width, bool wrap)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (!wrap || Width(paragraph, font) <= width)
            {
                lines.Add(paragraph);
                continue;
            }
            var line = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Width(candidate, font) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }
            lines.Add(line);
        }
        return lines;
    }
}
