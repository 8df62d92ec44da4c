// Part of the report stand-in: draws the laid-out pages as HTML for the report viewer, each page a white
// sheet with its boxes, texts, pictures and barcodes placed where the PDF has them.
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraReports.UI;

internal static class HtmlWriter
{
    private const float Px = 0.96f; // CSS pixels per hundredth of an inch

    public static string Write(IReadOnlyList<PrintedPage> pages)
    {
        var html = new StringBuilder();
        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            html.Append(Invariant($"<div class=\"dxs-report-page\" data-page=\"{index + 1}\" style=\"width:{page.Width * Px}px;height:{page.Height * Px}px\">"));
            foreach (var item in page.Items)
                Append(html, item, index + 1, pages.Count);
            html.Append("</div>");
        }
        return html.ToString();
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    private static string Box(RectangleF r) => Invariant($"left:{r.X * Px:0.##}px;top:{r.Y * Px:0.##}px;width:{r.Width * Px:0.##}px;height:{r.Height * Px:0.##}px;");

    private static string Css(Color c) => Invariant($"rgba({c.R},{c.G},{c.B},{c.A / 255f:0.###})");

    private static void Append(StringBuilder html, PrintItem item, int page, int pages)
    {
        switch (item)
        {
            case BoxItem box:
                html.Append("<div style=\"").Append(Box(box.Bounds));
                if (box.Back.A > 0) html.Append("background:").Append(Css(box.Back)).Append(';');
                foreach (var (side, edge) in new[] { (BorderSide.Left, "left"), (BorderSide.Top, "top"), (BorderSide.Right, "right"), (BorderSide.Bottom, "bottom") })
                    if (box.Borders.HasFlag(side)) html.Append("border-").Append(edge).Append(":1px solid ").Append(Css(box.BorderColor)).Append(';');
                html.Append("\"></div>");
                break;
            case TextItem text:
                var p = text.Padding;
                var name = text.Align.ToString();
                var justify = name.StartsWith("Top") ? "flex-start" : name.StartsWith("Bottom") ? "flex-end" : "center";
                var align = name.EndsWith("Right") ? "right" : name.EndsWith("Center") ? "center" : "left";
                html.Append("<div style=\"").Append(Box(text.Bounds))
                    .Append(Invariant($"display:flex;flex-direction:column;justify-content:{justify};text-align:{align};"))
                    .Append(Invariant($"padding:{p.Top * p.Scale * Px:0.#}px {p.Right * p.Scale * Px:0.#}px {p.Bottom * p.Scale * Px:0.#}px {p.Left * p.Scale * Px:0.#}px;"))
                    .Append(Invariant($"font-family:'{text.Font.Name}',Arial,'Liberation Sans',sans-serif;font-size:{text.Font.Size:0.##}pt;line-height:1.2;"))
                    .Append(text.Font.Bold ? "font-weight:bold;" : "").Append(text.Font.Italic ? "font-style:italic;" : "")
                    .Append("color:").Append(Css(text.Fore)).Append(';')
                    .Append(text.Wrap ? "white-space:pre-wrap;" : "white-space:pre;")
                    .Append("\"><span>").Append(WebUtility.HtmlEncode(text.TextOn(page, pages))).Append("</span></div>");
                break;
            case ImageItem image:
                html.Append("<div style=\"").Append(Box(image.Bounds)).Append("\"><img alt=\"\" style=\"position:absolute;")
                    .Append(Box(new RectangleF(image.Placed.X - image.Bounds.X, image.Placed.Y - image.Bounds.Y, image.Placed.Width, image.Placed.Height)))
                    .Append("\" src=\"data:").Append(image.Source.MimeType).Append(";base64,").Append(Convert.ToBase64String(image.Source.Data)).Append("\"/></div>");
                break;
            case BarsItem bars:
                int columns = bars.Modules.GetLength(0), rows = bars.Modules.GetLength(1);
                html.Append("<div style=\"").Append(Box(bars.Bounds)).Append("\">")
                    .Append(Invariant($"<svg width=\"100%\" height=\"100%\" viewBox=\"0 0 {columns} {rows}\" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\"><path d=\""));
                for (var j = 0; j < rows; j++)
                    for (var i = 0; i < columns; i++)
                        if (bars.Modules[i, j]) html.Append(Invariant($"M{i} {j}h1v1h-1z"));
                html.Append("\"/></svg></div>");
                break;
        }
    }
}
