using System.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;

namespace Contracting.Reports;

/// <summary>
/// The layout the proposal, invoice and receipt share: the letterhead band in the brand colour, the
/// title, the To and reference blocks, the itemised table one row per <see cref="DocumentLineRow"/>,
/// then the totals, amount in words, particulars, payment schedule, GST and bank details, notes,
/// disclaimer and the two signatures. A layout saved as '.repx' (see <see cref="ReportTemplates"/>)
/// replaces the built-in one; its controls are found again by name, so <see cref="SetData"/> fills
/// either.
/// </summary>
public class DocumentXtraReport : XtraReport
{
    /// <summary>A4 portrait, 827 hundredths of an inch wide, less 40 on each side.</summary>
    private const float Width = 747;

    private static readonly PaddingInfo CellPadding = new(4, 4, 2, 2, 100);

    /// <param name="title">The document's kind ("INVOICE"): its title until the data names one.</param>
    public DocumentXtraReport(string title)
    {
        Name = title.ToLowerInvariant() + "Report";
        DisplayName = title;
        BeginInit();
        PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
        Margins = new DevExpress.Drawing.DXMargins(40, 40, 40, 40);
        Bands.Add(Header(title));
        Bands.Add(Detail());
        Bands.Add(Footer());
        FormattingRuleSheet.Add(SectionHeaderRule);
        EndInit();
    }

    /// <summary>A section heading row prints bold on a grey strip.</summary>
    private static FormattingRule SectionHeaderRule
    {
        get
        {
            var rule = new FormattingRule { Name = "sectionHeaderRule", Condition = "[IsSectionHeader]" };
            rule.Formatting.Font = new Font("Arial", 9, FontStyle.Bold);
            rule.Formatting.BackColor = Color.FromArgb(0xF1, 0xF1, 0xF1);
            return rule;
        }
    }

    /// <summary>
    /// After a saved layout is loaded: the rows bind to the line list directly (a layout exported
    /// with its "Lines" schema keeps that member), and the section rule the table rows name is
    /// put back when the layout left it out.
    /// </summary>
    public void RebindControls()
    {
        DataMember = string.Empty;
        if (!FormattingRuleSheet.Any(r => r.Name == SectionHeaderRule.Name))
            FormattingRuleSheet.Add(SectionHeaderRule);
        var rule = FormattingRuleSheet.First(r => r.Name == SectionHeaderRule.Name);
        if (FindControl("lineRow", true) is XRTableRow row && !row.FormattingRules.Contains(rule))
            row.FormattingRules.Add(rule);
    }

    /// <summary>Fills the document from <paramref name="data"/>: letterhead, blocks, lines and the sections that are set.</summary>
    public void SetData(DocumentReportData data)
    {
        var brand = ParseColour(ClientBrand.CurrentBandColor ?? data.BrandColor);
        if (FindControl("brandBand", true) is XRPanel band)
        {
            band.BackColor = brand;
            var ink = Ink(brand);
            foreach (var label in band.Controls.OfType<XRLabel>()) label.ForeColor = ink;
            if (band.FindControl("brandArtwork", true) is null && BrandArtwork(brand, 10, band.HeightF / 2, band.WidthF * 0.38f) is { } logo)
            {
                band.Controls.AddRange(logo);
                // The picture carries the name; the address and contact move right of it.
                Hide("companyLabel");
                Hide("taglineLabel");
                foreach (var name in new[] { "addressLabel", "contactLabel" })
                    if (band.FindControl(name, true) is XRLabel label && label.LeftF < logo.Max(p => p.RightF))
                        label.LeftF = logo.Max(p => p.RightF) + 12;
            }
        }
        if (FindControl("titleLabel", true) is XRLabel title) title.ForeColor = brand;

        SetText("titleLabel", data.Title);
        SetText("companyLabel", data.CompanyName);
        SetText("taglineLabel", data.Tagline);
        SetText("addressLabel", data.AddressLines);
        SetText("contactLabel", data.ContactLines);
        SetText("toLabel", data.ToText);
        SetText("metaLabel", data.MetaText);
        Show("linesHeader", data.Lines.Count > 0);
        Pairs("totalsTable", data.Totals);
        SetText("amountInWordsLabel", data.AmountInWords is null ? null : "Amount in words: " + data.AmountInWords);
        Pairs("particularsTable", data.Particulars);
        SetText("scheduleTitleLabel", data.Schedule.Count > 0 ? data.ScheduleTitle : null);
        Pairs("scheduleTable", data.Schedule);
        SetText("gstDetailsLabel", data.GstDetails);
        SetText("bankDetailsLabel", data.BankDetails is null ? null : "Bank Details\n" + data.BankDetails);
        SetText("notesTitleLabel", data.Notes is null ? null : data.NotesTitle ?? "Notes");
        SetText("notesLabel", data.Notes);
        SetText("disclaimerLabel", data.Disclaimer);
        SetText("leftSignatureLabel", data.LeftSignature);
        SetText("rightSignatureLabel", data.RightSignature);

        DataMember = string.Empty;
        DataSource = data.Lines;
    }

    /// <summary>
    /// The client's banner picture (<see cref="ClientBrand.BandPath"/>) for a band of colour
    /// <paramref name="back"/>: <paramref name="height"/> tall, centred in a band twice that,
    /// <paramref name="left"/> in from its edge and no wider than <paramref name="maxWidth"/>.
    /// Null when there is no picture or it cannot be read.
    /// </summary>
    public static XRControl[]? BrandArtwork(Color back, float left, float height, float maxWidth)
    {
        if (ClientBrand.BandPath() is not { } path) return null;
        Image picture;
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            picture = Image.FromStream(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException)
        {
            return null;
        }
        var width = Math.Min(maxWidth, height * picture.Width / Math.Max(1, picture.Height));
        return
        [
            new XRPictureBox
            {
                Name = "brandArtwork", ImageSource = new ImageSource(picture), Sizing = ImageSizeMode.Squeeze,
                LocationF = new PointF(left, height / 2), SizeF = new SizeF(width, height),
                BackColor = back, Borders = BorderSide.None
            }
        ];
    }

    // ---- filling ----

    /// <summary>A label's text; a blank one is hidden, so an unused section prints nothing.</summary>
    private void SetText(string name, string? text)
    {
        if (FindControl(name, true) is not XRControl label) return;
        label.Text = text ?? string.Empty;
        label.Visible = !string.IsNullOrWhiteSpace(text);
    }

    private void Show(string name, bool visible)
    {
        if (FindControl(name, true) is XRControl control) control.Visible = visible;
    }

    private void Hide(string name) => Show(name, false);

    /// <summary>A two-column table of label and value, one row per line, bold where the line is.</summary>
    private void Pairs(string name, IReadOnlyList<DocumentReportLine> lines)
    {
        if (FindControl(name, true) is not XRTable table) return;
        var (labelWidth, valueWidth) = table.Rows.FirstOrDefault() is { Cells.Count: 2 } first
            ? (first.Cells[0].WidthF, first.Cells[1].WidthF)
            : (table.WidthF * 0.6f, table.WidthF * 0.4f);
        var align = table.Rows.FirstOrDefault()?.Cells.LastOrDefault()?.TextAlignment ?? TextAlignment.MiddleRight;
        table.Rows.Clear();
        foreach (var line in lines)
        {
            var font = new Font("Arial", 9, line.Bold ? FontStyle.Bold : FontStyle.Regular);
            var row = new XRTableRow { HeightF = 20 };
            row.Cells.Add(new XRTableCell { Text = line.Label, WidthF = labelWidth, Font = font, Multiline = true, Padding = CellPadding });
            row.Cells.Add(new XRTableCell { Text = line.Value, WidthF = valueWidth, Font = font, Multiline = true, Padding = CellPadding, TextAlignment = align });
            table.Rows.Add(row);
        }
        table.Visible = lines.Count > 0;
    }

    private static Color ParseColour(string? hex)
    {
        try { return ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(hex) ? DocumentReportData.DefaultBrandColor : hex.Trim()); }
        catch (Exception) { return ColorTranslator.FromHtml(DocumentReportData.DefaultBrandColor); }
    }

    /// <summary>White on a dark band, near-black on a light one.</summary>
    private static Color Ink(Color back) =>
        0.299 * back.R + 0.587 * back.G + 0.114 * back.B > 160 ? Color.FromArgb(0x21, 0x25, 0x29) : Color.White;

    // ---- the built-in layout ----

    private static XRLabel Label(string name, float top, float left, float width, float size = 9,
        FontStyle style = FontStyle.Regular, TextAlignment align = TextAlignment.TopLeft) => new()
    {
        Name = name, LocationF = new PointF(left, top), SizeF = new SizeF(width, 4), Font = new Font("Arial", size, style),
        TextAlignment = align, Multiline = true, CanGrow = true, Padding = CellPadding, BackColor = Color.Transparent
    };

    private static ReportHeaderBand Header(string title)
    {
        var header = new ReportHeaderBand { Name = "headerBand", HeightF = 142 };
        var band = new XRPanel { Name = "brandBand", LocationF = new PointF(0, 0), SizeF = new SizeF(Width, 70),
            BackColor = ColorTranslator.FromHtml(DocumentReportData.DefaultBrandColor), CanGrow = false };
        // Each label starts small and grows to its text; the tagline sits under the name however tall it grows.
        band.Controls.Add(Label("companyLabel", 6, 0, Width * 0.5f, 16, FontStyle.Bold));
        band.Controls.Add(Label("taglineLabel", 12, 0, Width * 0.5f, 9, FontStyle.Italic));
        band.Controls.Add(Label("addressLabel", 6, Width * 0.5f, Width * 0.22f, 8, align: TextAlignment.TopRight));
        band.Controls.Add(Label("contactLabel", 6, Width * 0.72f, Width * 0.28f, 8, align: TextAlignment.TopRight));
        header.Controls.Add(band);
        var heading = Label("titleLabel", 78, 0, Width, 14, FontStyle.Bold, TextAlignment.TopCenter);
        heading.Text = title;
        header.Controls.Add(heading);
        header.Controls.Add(Label("toLabel", 104, 0, Width * 0.6f));
        header.Controls.Add(Label("metaLabel", 104, Width * 0.6f, Width * 0.4f, align: TextAlignment.TopRight));
        var columns = new XRTable { Name = "linesHeader", LocationF = new PointF(0, 120), SizeF = new SizeF(Width, 22),
            Borders = BorderSide.All, BackColor = Color.FromArgb(0xE9, 0xE9, 0xE9), Font = new Font("Arial", 9, FontStyle.Bold) };
        columns.Rows.Add(Row("headerRow", ("Sl", null), ("Description", null), ("Measurement", null), ("Rate", null), ("Amount", null)));
        header.Controls.Add(columns);
        return header;
    }

    private static DetailBand Detail()
    {
        var detail = new DetailBand { Name = "detailBand", HeightF = 22 };
        var lines = new XRTable { Name = "linesTable", LocationF = new PointF(0, 0), SizeF = new SizeF(Width, 22),
            Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom, Font = new Font("Arial", 9) };
        var row = Row("lineRow", (null, "[SlNo]"), (null, "[Description]"), (null, "[Measurement]"), (null, "[Rate]"), (null, "[Amount]"));
        row.FormattingRules.Add(SectionHeaderRule);
        lines.Rows.Add(row);
        detail.Controls.Add(lines);
        return detail;
    }

    /// <summary>One row of the itemised table: its five cells, each a caption or a bound field.</summary>
    private static XRTableRow Row(string name, params (string? Text, string? Field)[] cells)
    {
        float[] widths = [40, Width - 40 - 120 - 100 - 110, 120, 100, 110];
        var row = new XRTableRow { Name = name, HeightF = 22 };
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = new XRTableCell { Text = cells[i].Text, WidthF = widths[i], Padding = CellPadding, Multiline = true,
                Borders = BorderSide.Left | BorderSide.Right,
                TextAlignment = i is 0 ? TextAlignment.MiddleCenter : i >= 3 ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft };
            if (cells[i].Field is { } field) cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", field));
            row.Cells.Add(cell);
        }
        return row;
    }

    /// <summary>The sections under the table, stacked: each starts small and grows to its text, so an empty one takes no room.</summary>
    private static ReportFooterBand Footer()
    {
        var footer = new ReportFooterBand { Name = "footerBand", HeightF = 120 };
        var top = 8f;
        XRControl Next(XRControl control)
        {
            control.TopF = top;
            top += control.HeightF + 4;
            footer.Controls.Add(control);
            return control;
        }
        Next(new XRTable { Name = "totalsTable", LocationF = new PointF(Width * 0.45f, 0), SizeF = new SizeF(Width * 0.55f, 4), Borders = BorderSide.All });
        Next(Label("amountInWordsLabel", 0, 0, Width, style: FontStyle.Italic));
        Next(new XRTable { Name = "particularsTable", LocationF = new PointF(0, 0), SizeF = new SizeF(Width, 4), Borders = BorderSide.Bottom });
        Next(Label("scheduleTitleLabel", 0, 0, Width, 10, FontStyle.Bold));
        Next(new XRTable { Name = "scheduleTable", LocationF = new PointF(0, 0), SizeF = new SizeF(Width * 0.6f, 4), Borders = BorderSide.All });
        Next(Label("gstDetailsLabel", 0, 0, Width));
        Next(Label("bankDetailsLabel", 0, 0, Width * 0.6f));
        Next(Label("notesTitleLabel", 0, 0, Width, 10, FontStyle.Bold));
        Next(Label("notesLabel", 0, 0, Width));
        Next(Label("disclaimerLabel", 0, 0, Width, 8, FontStyle.Italic));
        top += 40;
        var left = Label("leftSignatureLabel", top, 0, Width * 0.4f, style: FontStyle.Bold);
        var right = Label("rightSignatureLabel", top, Width * 0.6f, Width * 0.4f, style: FontStyle.Bold, align: TextAlignment.TopRight);
        left.Borders = right.Borders = BorderSide.Top;
        footer.Controls.Add(left);
        footer.Controls.Add(right);
        return footer;
    }
}
