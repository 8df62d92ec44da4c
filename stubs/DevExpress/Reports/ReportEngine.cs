// Part of the report stand-in: fills the bands from the data source and lays them out on pages: report
// header, page header, a group header where the group field changes, the detail band for each row, the
// report footer, and the page footer at the foot of every page. Labels that may grow take the height
// their text needs and push what lies below them down. The result is a list of pages of boxes, texts,
// pictures and barcodes that the PDF and HTML writers draw the same way.
using System.Collections;
using System.Data;
using System.Drawing;
using System.Globalization;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;

namespace DevExpress.XtraReports.UI;

internal sealed class PrintedPage(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
    public List<PrintItem> Items { get; } = new();
}

internal abstract record PrintItem(RectangleF Bounds);

internal sealed record BoxItem(RectangleF Bounds, Color Back, BorderSide Borders, Color BorderColor) : PrintItem(Bounds);

/// <summary>Text inside its padding; a page-info text is filled in with the page number and count when drawn.</summary>
internal sealed record TextItem(RectangleF Bounds, string Text, DXFont Font, Color Fore, TextAlignment Align, PaddingInfo Padding, bool Wrap,
    string? PageFormat = null) : PrintItem(Bounds)
{
    public string TextOn(int page, int pages) =>
        PageFormat is null ? Text : string.Format(CultureInfo.CurrentCulture, PageFormat, page, pages);
}

internal sealed record ImageItem(RectangleF Bounds, ImageSource Source, ImageSizeMode Sizing) : PrintItem(Bounds)
{
    /// <summary>Where the picture itself goes inside the box, as its sizing mode places it.</summary>
    public RectangleF Placed
    {
        get
        {
            float w = Source.Width, h = Source.Height;
            var scale = Sizing switch
            {
                ImageSizeMode.StretchImage => float.NaN,
                ImageSizeMode.ZoomImage => Math.Min(Bounds.Width / w, Bounds.Height / h),
                ImageSizeMode.Squeeze => Math.Min(1, Math.Min(Bounds.Width / w, Bounds.Height / h)),
                _ => 1,
            };
            if (float.IsNaN(scale)) return Bounds;
            w *= scale; h *= scale;
            return Sizing is ImageSizeMode.ZoomImage or ImageSizeMode.Squeeze
                ? new RectangleF(Bounds.X + (Bounds.Width - w) / 2, Bounds.Y + (Bounds.Height - h) / 2, w, h)
                : new RectangleF(Bounds.X, Bounds.Y, Math.Min(w, Bounds.Width), Math.Min(h, Bounds.Height));
        }
    }
}

/// <summary>A barcode's dark modules, drawn as rectangles filling the area.</summary>
internal sealed record BarsItem(RectangleF Bounds, bool[,] Modules) : PrintItem(Bounds);

internal sealed class ReportEngine
{
    private readonly XtraReport report;
    private readonly List<PrintedPage> pages = new();
    private readonly float pageWidth, pageHeight, left, top, bodyHeight;
    private PrintedPage page = null!;
    private float y;
    private float footerHeight;
    private GroupHeaderBand? openGroup;
    private Row openGroupRow;

    private ReportEngine(XtraReport report)
    {
        this.report = report;
        var (w, h) = PaperSizes.Of(report.PaperKind);
        (pageWidth, pageHeight) = report.Landscape ? (h, w) : (w, h);
        left = report.Margins.Left;
        top = report.Margins.Top;
        bodyHeight = pageHeight - report.Margins.Top - report.Margins.Bottom;
    }

    public static List<PrintedPage> Run(XtraReport report)
    {
        var engine = new ReportEngine(report);
        engine.Lay();
        return engine.pages;
    }

    private T? BandOf<T>() where T : Band => report.Bands.OfType<T>().FirstOrDefault(b => b.Visible);

    private void Lay()
    {
        var rows = Rows(report).ToList();
        var first = rows.Count > 0 ? rows[0] : default;
        var last = rows.Count > 0 ? rows[^1] : default;
        var pageFooter = BandOf<PageFooterBand>();
        footerHeight = pageFooter is null ? 0 : Measure(pageFooter, first);

        NewPage(first);
        if (BandOf<ReportHeaderBand>() is { } reportHeader)
            Put(reportHeader, first);
        if (BandOf<PageHeaderBand>() is { } pageHeader)
            Put(pageHeader, first);

        var groups = report.Bands.OfType<GroupHeaderBand>().Where(g => g.Visible && g.GroupFields.Count > 0).ToList();
        var detail = BandOf<DetailBand>();
        object?[]? keys = null;
        foreach (var row in rows)
        {
            // A group header prints where its group's field value changes (the data is taken in the order it comes).
            for (var g = 0; g < groups.Count; g++)
            {
                var key = string.Join("\u0001", groups[g].GroupFields.Select(f => Convert.ToString(row.Field(f.FieldName), CultureInfo.InvariantCulture)));
                keys ??= new object?[groups.Count];
                if (!Equals(keys[g], key))
                {
                    keys[g] = key;
                    for (var inner = g + 1; inner < groups.Count; inner++) keys[inner] = null;
                    openGroup = groups[g];
                    openGroupRow = row;
                    Put(groups[g], row);
                }
            }
            if (detail is not null)
                Put(detail, row);
        }
        openGroup = null;
        if (BandOf<ReportFooterBand>() is { } reportFooter)
            Put(reportFooter, last);
        FinishPage(last);
    }

    private void NewPage(Row row)
    {
        page = new PrintedPage(pageWidth, pageHeight);
        pages.Add(page);
        y = 0;
    }

    private void FinishPage(Row row)
    {
        if (BandOf<PageFooterBand>() is { } footer)
            Draw(footer, left, top + bodyHeight - footerHeight, Measure(footer, row), row);
    }

    /// <summary>Prints a band where the page has got to, starting a new page first when it does not fit.</summary>
    private void Put(Band band, Row row)
    {
        var height = Measure(band, row);
        if (y + height > bodyHeight - footerHeight && y > contentStart)
        {
            FinishPage(row);
            NewPage(row);
            if (BandOf<PageHeaderBand>() is { } header)
                Place(header, row);
            if (openGroup is { RepeatEveryPage: true } group && band != group)
                Place(group, openGroupRow);
            contentStart = y;
        }
        Place(band, row, height);
    }

    /// <summary>Where the page's own content starts, below the headers repeated on it; a band taller than a page is not moved on.</summary>
    private float contentStart;

    private void Place(Band band, Row row, float? measured = null)
    {
        var height = measured ?? Measure(band, row);
        Draw(band, left, top + y, height, row);
        y += height;
    }

    // ---- measuring and drawing controls ----

    private readonly record struct Look(bool Visible, string Text, DXFont Font, Color Fore, Color Back);

    /// <summary>How a control prints for a row: its bound properties evaluated and its formatting rules applied.</summary>
    private static Look LookOf(XRControl control, Row row)
    {
        var visible = control.Visible;
        object? text = control.Text;
        var font = control.Font;
        var fore = control.ForeColor;
        var back = control.BackColor;
        foreach (var binding in control.ExpressionBindings)
        {
            var value = ReportExpression.Evaluate(binding.Expression, row.Field);
            switch (binding.PropertyName)
            {
                case "Text": text = value; break;
                case "Visible": visible = ReportExpression.IsTrue(value); break;
                case "ForeColor" when value is string c: fore = ColorTranslator.FromHtml(c); break;
                case "BackColor" when value is string c: back = ColorTranslator.FromHtml(c); break;
            }
        }
        foreach (var rule in Rules(control))
        {
            if (!ReportExpression.IsTrue(ReportExpression.Evaluate(rule.Condition, row.Field))) continue;
            font = rule.Formatting.Font ?? font;
            back = rule.Formatting.BackColor ?? back;
            fore = rule.Formatting.ForeColor ?? fore;
            visible = rule.Formatting.Visible ?? visible;
        }
        var shown = control.TextFormatString is { Length: > 0 } format && control is not XRPageInfo
            ? (text is null or "" ? string.Empty : string.Format(CultureInfo.CurrentCulture, format, text))
            : DevExpress.Formatting.Display(text, null);
        return new Look(visible, shown, font, fore, back);
    }

    /// <summary>A control's formatting rules, and those of the table row a cell sits in.</summary>
    private static IEnumerable<FormattingRule> Rules(XRControl control) =>
        control is XRTableCell { Parent: XRTableRow row } ? row.FormattingRules.Concat(control.FormattingRules) : control.FormattingRules;

    private static bool Multi(XRControl c) => c.Multiline || c.WordWrap;

    private float Measure(XRControl control, Row row)
    {
        switch (control)
        {
            case Band or XRPanel:
                return Arrange(control, row).Height;
            case XRTable table:
                return table.Rows.Where(r => r.Visible).Sum(r => RowHeight(r, row));
            case XRLabel or XRTableCell when control.CanGrow:
                var look = LookOf(control, row);
                var p = control.Padding;
                var lines = TextMeasure.Lines(look.Text, look.Font, control.WidthF - (p.Left + p.Right) * p.Scale, Multi(control) && control.WordWrap);
                return Math.Max(control.HeightF, lines.Count * TextMeasure.LineHeight(look.Font) + (p.Top + p.Bottom) * p.Scale + 2);
            default:
                return control.HeightF;
        }
    }

    private float RowHeight(XRTableRow tableRow, Row row) =>
        tableRow.Cells.Where(c => c.Visible).Select(c => Measure(c, row)).DefaultIfEmpty(tableRow.HeightF).Max() is var h && h > tableRow.HeightF ? h : tableRow.HeightF;

    /// <summary>Where each child of a band or panel goes: grown children push down those that start below them.</summary>
    private (float Height, List<(XRControl Control, float Top, float Height)> Children) Arrange(XRControl container, Row row)
    {
        var placed = new List<(XRControl, float, float)>();
        var done = new List<(float Bottom, float Push)>();
        var bottom = 0f;
        var grown = 0f;
        foreach (var child in container.Controls.Where(c => LookOf(c, row).Visible).OrderBy(c => c.TopF))
        {
            var push = done.Where(d => d.Bottom <= child.TopF + 0.5f).Select(d => d.Push).DefaultIfEmpty(0).Max();
            var h = Measure(child, row);
            placed.Add((child, child.TopF + push, h));
            var childPush = push + Math.Max(0, h - child.HeightF);
            done.Add((child.BottomF, childPush));
            grown = Math.Max(grown, childPush);
            bottom = Math.Max(bottom, child.TopF + push + h);
        }
        var height = Math.Max(container.HeightF + grown, bottom);
        return (height, placed);
    }

    private void Draw(XRControl control, float x, float y0, float height, Row row)
    {
        var look = LookOf(control, row);
        if (!look.Visible) return;
        var bounds = control is Band ? new RectangleF(x, y0, pageWidth - left - report.Margins.Right, height)
                                     : new RectangleF(x + control.LeftF, y0, control.WidthF, height);
        if (control is not Band && (look.Back.A > 0 || control.Borders != BorderSide.None))
            page.Items.Add(new BoxItem(bounds, look.Back, control.Borders, control.BorderColor));

        switch (control)
        {
            case Band or XRPanel:
                foreach (var (child, childTop, childHeight) in Arrange(control, row).Children)
                    Draw(child, bounds.X, y0 + childTop, childHeight, row);
                break;
            case XRTable table:
                var rowTop = y0;
                foreach (var tableRow in table.Rows.Where(r => r.Visible))
                {
                    var rowHeight = RowHeight(tableRow, row);
                    var cellLeft = bounds.X;
                    foreach (var cell in tableRow.Cells)
                    {
                        if (cell.Visible)
                            DrawCell(cell, new RectangleF(cellLeft, rowTop, cell.WidthF, rowHeight), row);
                        cellLeft += cell.WidthF;
                    }
                    rowTop += rowHeight;
                }
                break;
            case XRPageInfo info:
                page.Items.Add(new TextItem(bounds, string.Empty, look.Font, look.Fore, control.TextAlignment, control.Padding, false,
                    PageFormat(info)));
                break;
            case XRPictureBox picture when picture.ImageSource is { } source:
                page.Items.Add(new ImageItem(bounds, source, picture.Sizing));
                break;
            case XRBarCode barcode:
                DrawBarcode(barcode, bounds, look);
                break;
            case XRLabel or XRTableCell:
                page.Items.Add(new TextItem(bounds, look.Text, look.Font, look.Fore, control.TextAlignment, control.Padding, Multi(control)));
                break;
        }
    }

    private void DrawCell(XRTableCell cell, RectangleF bounds, Row row)
    {
        var look = LookOf(cell, row);
        if (!look.Visible) return;
        if (look.Back.A > 0 || cell.Borders != BorderSide.None)
            page.Items.Add(new BoxItem(bounds, look.Back, cell.Borders, cell.BorderColor));
        page.Items.Add(new TextItem(bounds, look.Text, look.Font, look.Fore, cell.TextAlignment, cell.Padding, Multi(cell)));
    }

    private static string PageFormat(XRPageInfo info)
    {
        var format = info.TextFormatString;
        return info.PageInfo switch
        {
            PageInfo.DateTime => string.Format(CultureInfo.CurrentCulture, string.IsNullOrEmpty(format) ? "{0:g}" : format, DateTime.Now)
                .Replace("{", "{{").Replace("}", "}}"),
            PageInfo.Number => string.IsNullOrEmpty(format) ? "{0}" : format,
            _ => string.IsNullOrEmpty(format) ? "{0} / {1}" : format,
        };
    }

    private void DrawBarcode(XRBarCode barcode, RectangleF bounds, Look look)
    {
        if (string.IsNullOrEmpty(look.Text)) return;
        var writer = new ZXing.MultiFormatWriter();
        ZXing.Common.BitMatrix matrix;
        try
        {
            matrix = writer.encode(look.Text, barcode.Symbology.Format, 0, 0, barcode.Symbology.Hints);
        }
        catch (Exception ex) when (ex is ArgumentException or ZXing.WriterException)
        {
            page.Items.Add(new TextItem(bounds, look.Text, look.Font, look.Fore, barcode.TextAlignment, barcode.Padding, true));
            return;
        }
        var textHeight = barcode.ShowText ? TextMeasure.LineHeight(look.Font) : 0;
        var area = new RectangleF(bounds.X + 2, bounds.Y + 2, bounds.Width - 4, bounds.Height - 4 - textHeight);
        var square = barcode.Symbology is XtraPrinting.BarCode.QRCodeGenerator;
        var modules = new bool[matrix.Width, square ? matrix.Height : 1];
        for (var i = 0; i < matrix.Width; i++)
            for (var j = 0; j < modules.GetLength(1); j++)
                modules[i, j] = matrix[i, j];
        if (square)
        {
            var side = Math.Min(area.Width, area.Height);
            area = new RectangleF(area.X + (area.Width - side) / 2, area.Y + (area.Height - side) / 2, side, side);
        }
        page.Items.Add(new BarsItem(area, modules));
        if (barcode.ShowText)
            page.Items.Add(new TextItem(new RectangleF(bounds.X, area.Bottom, bounds.Width, textHeight + 2), look.Text, look.Font, look.Fore,
                barcode.TextAlignment, default, false));
    }

    // ---- data ----

    /// <summary>One row of data, and the object it came from when the report lists a member collection of it.</summary>
    internal readonly record struct Row(object? Item, object? Owner)
    {
        public object? Field(string name)
        {
            if (Item is not null && Fields.Has(Item, name)) return Fields.Get(Item, name);
            if (Owner is not null && Fields.Has(Owner, name)) return Fields.Get(Owner, name);
            return null;
        }
    }

    /// <summary>
    /// The rows the detail band prints: the data source's items (a list, a table or a data set's DataMember
    /// table); with a DataMember naming a collection property, that collection of each item. No data source
    /// prints the detail band once.
    /// </summary>
    internal static IEnumerable<Row> Rows(XtraReport report)
    {
        var source = report.DataSource;
        var member = report.DataMember;
        switch (source)
        {
            case null:
                yield return new Row(null, null);
                yield break;
            case DataSet set:
                var table = !string.IsNullOrEmpty(member) && set.Tables.Contains(member) ? set.Tables[member] : set.Tables.Count > 0 ? set.Tables[0] : null;
                if (table is null) yield break;
                foreach (DataRowView view in table.DefaultView) yield return new Row(view, null);
                yield break;
            case DataTable dataTable:
                foreach (DataRowView view in dataTable.DefaultView) yield return new Row(view, null);
                yield break;
        }
        var items = source is IEnumerable list and not string ? list.Cast<object?>() : new[] { source };
        foreach (var item in items)
        {
            if (!string.IsNullOrEmpty(member) && Fields.Get(item, member) is IEnumerable children and not string)
            {
                foreach (var child in children) yield return new Row(child, item);
            }
            else
            {
                yield return new Row(item, null);
            }
        }
    }
}
