// Part of the report stand-in: draws the laid-out pages into a PDF with the PDFsharp package.
using System.Drawing;
using DevExpress.XtraPrinting;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DevExpress.XtraReports.UI;

internal static class PdfWriter
{
    private const double Point = 0.72; // PDF points per hundredth of an inch

    public static void Write(IReadOnlyList<PrintedPage> pages, string title, Stream stream)
    {
        SystemFontResolver.Install();
        using var document = new PdfDocument();
        document.Info.Title = title;
        for (var index = 0; index < pages.Count; index++)
        {
            var printed = pages[index];
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(printed.Width * Point);
            page.Height = XUnit.FromPoint(printed.Height * Point);
            using var gfx = XGraphics.FromPdfPage(page);
            // Shading goes down first, so a neighbour's shading never covers a drawn border.
            foreach (var box in printed.Items.OfType<BoxItem>().Where(b => b.Back.A > 0))
                gfx.DrawRectangle(new XSolidBrush(C(box.Back)), R(box.Bounds));
            foreach (var item in printed.Items)
                Draw(gfx, item, index + 1, pages.Count);
        }
        document.Save(stream, false);
    }

    private static XRect R(RectangleF r) => new(r.X * Point, r.Y * Point, r.Width * Point, r.Height * Point);

    private static XColor C(Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);

    private static void Draw(XGraphics gfx, PrintItem item, int page, int pages)
    {
        switch (item)
        {
            case BoxItem box:
                var r = R(box.Bounds);
                var pen = new XPen(C(box.BorderColor), 0.75);
                if (box.Borders.HasFlag(BorderSide.Left)) gfx.DrawLine(pen, r.Left, r.Top, r.Left, r.Bottom);
                if (box.Borders.HasFlag(BorderSide.Right)) gfx.DrawLine(pen, r.Right, r.Top, r.Right, r.Bottom);
                if (box.Borders.HasFlag(BorderSide.Top)) gfx.DrawLine(pen, r.Left, r.Top, r.Right, r.Top);
                if (box.Borders.HasFlag(BorderSide.Bottom)) gfx.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Bottom);
                break;
            case TextItem text:
                DrawText(gfx, text, text.TextOn(page, pages));
                break;
            case ImageItem image:
                using (var stream = new MemoryStream(image.Source.Data))
                using (var picture = XImage.FromStream(stream))
                {
                    gfx.Save();
                    gfx.IntersectClip(R(image.Bounds));
                    gfx.DrawImage(picture, R(image.Placed));
                    gfx.Restore();
                }
                break;
            case BarsItem bars:
                var area = R(bars.Bounds);
                int columns = bars.Modules.GetLength(0), rows = bars.Modules.GetLength(1);
                double w = area.Width / columns, h = area.Height / rows;
                for (var i = 0; i < columns; i++)
                    for (var j = 0; j < rows; j++)
                        if (bars.Modules[i, j])
                            gfx.DrawRectangle(XBrushes.Black, area.X + i * w, area.Y + j * h, w + 0.05, h + 0.05);
                break;
        }
    }

    private static void DrawText(XGraphics gfx, TextItem item, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var font = TextMeasure.ToXFont(item.Font);
        var p = item.Padding;
        var inner = new RectangleF(item.Bounds.X + p.Left * p.Scale, item.Bounds.Y + p.Top * p.Scale,
            item.Bounds.Width - (p.Left + p.Right) * p.Scale, item.Bounds.Height - (p.Top + p.Bottom) * p.Scale);
        var lines = TextMeasure.Lines(text, item.Font, inner.Width, item.Wrap);
        var lineHeight = TextMeasure.LineHeight(item.Font);
        var total = lines.Count * lineHeight;
        var name = item.Align.ToString();
        var top = name.StartsWith("Top") ? inner.Y : name.StartsWith("Bottom") ? inner.Bottom - total : inner.Y + (inner.Height - total) / 2;
        var brush = new XSolidBrush(C(item.Fore));
        gfx.Save();
        gfx.IntersectClip(R(item.Bounds));
        foreach (var line in lines)
        {
            var width = TextMeasure.Width(line, item.Font);
            var x = name.EndsWith("Right") ? inner.Right - width : name.EndsWith("Center") ? inner.X + (inner.Width - width) / 2 : inner.X;
            gfx.DrawString(line, font, brush, new XPoint(x * Point, (top + lineHeight * 0.8) * Point), XStringFormats.BaseLineLeft);
            top += lineHeight;
        }
        gfx.Restore();
    }
}
