/*
 * Builds a printable A4 report definition in code from a single options object and returns it
 * ready for preview or export. Create lays out the report header top to bottom with a running y
 * offset: a coloured letterhead, title and subtitle drawn by Letterhead, then a two-per-row field
 * grid and an optional table heading. Column weights then size a caption row, a data-bound detail
 * row and an optional group header. A footer of notes and headed sections follows, then a page
 * footer with print time and page numbers. The letterhead helpers pick a readable text colour by
 * comparing luminance contrast against the parsed band colour.
 */
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System.Collections;
using System.Drawing;

namespace HumanResource.Reports.Development;

/// Assembles a DevExpress XtraReport at runtime: letterhead band
/// (client picture or organisation name, tagline), title, subtitle
/// (period), form fields, an optional detail table with group header, and a
/// report footer (footer notes + headed sections).
public static class DevelopmentReportBuilder {
    public const string DefaultBrandColor = "#5F368D";

    /// <summary>
    /// Init-only settings for one report. Title and Organisation are required; every list defaults
    /// to empty, so Create can read Count without null checks.
    /// </summary>
    public sealed class Options {
        public string? BandPicturePath { get; init; }
        public required string Organisation { get; init; }
        public string? Tagline { get; init; }
        /// <remarks>Hex colour of the letterhead band. Defaults to the system
        /// purple; the logo sits on this colour and its text switches between
        /// white and dark by contrast, so any value stays readable.</remarks>
        public string BrandColor { get; init; } = DefaultBrandColor;
        public required string Title { get; init; }
        public string? Subtitle { get; init; }
        public bool Landscape { get; init; }
        /// <summary>Form fields, laid out two label/value pairs per row.</summary>
        public IReadOnlyList<ReportField> Fields { get; init; } = Array.Empty<ReportField>();
        public IReadOnlyList<ReportColumn> Columns { get; init; } = Array.Empty<ReportColumn>();
        /// <summary>
        /// Data source whose items supply the values named by each column's Field and by
        /// GroupField; it is assigned to the report only when not null.
        /// </summary>
        public IList? Rows { get; init; }
        public string? GroupField { get; init; }
        public string? TableHeading { get; init; }
        /// <summary>Optional headed notes rendered in the report footer after
        /// the footer notes.</summary>
        public IReadOnlyList<ReportSection> Sections { get; init; } = Array.Empty<ReportSection>();
        /// <summary>Notes printed at the top of the report footer.</summary>
        public string? Footer { get; init; }
        public string? DisplayName { get; init; }
    }

    /// <summary>
    /// Returns a new report on every call, built from the options alone. Positions are in report
    /// units (hundredths of an inch), so portrait A4 gives a usable width of 827 - 80 = 747.
    /// </summary>
    public static XtraReport Create(Options o) {
        XtraReport report = new() { PaperKind = DXPaperKind.A4, Landscape = o.Landscape };
        report.Margins.Left = 40;
        report.Margins.Right = 40;
        report.Margins.Top = 40;
        report.Margins.Bottom = 40;
        float width = (o.Landscape ? 1169 : 827) - 80; // A4 in hundredths of an inch minus margins

        List<Band> bands = [];

        ReportHeaderBand header = new() { Name = "reportHeaderBand1" };
        // Letterhead draws its fixed block and returns the y offset below it, where the field grid
        // begins.
        float y = Letterhead(header, o, width);

        if (o.Fields.Count > 0) {
            XRTable fields = new() { Name = "fieldsTable", LocationF = new PointF(0, y), WidthF = width };
            // Fields are taken in pairs; each pair fills a row as label 16% + value 34% + label
            // 16% + value 34% = 100% of the width.
            foreach (ReportField[] pair in o.Fields.Chunk(2)) {
                XRTableRow row = new() { HeightF = 20 };
                foreach (ReportField field in pair) {
                    row.Cells.Add(new() {
                        Text = field.Label,
                        WidthF = width * 0.16f,
                        Font = Bold,
                        BackColor = Grey,
                        Padding = Padding,
                        Borders = BorderSide.All
                    });
                    row.Cells.Add(new() {
                        Text = field.Value ?? string.Empty,
                        WidthF = width * 0.34f,
                        Font = Body,
                        Padding = Padding,
                        Borders = BorderSide.All,
                        Multiline = true,
                        CanGrow = true
                    });
                }
                // With an odd field count the last row holds one pair, so its value cell is
                // widened to 84% to fill the row. At 747 wide that is 119.52 + 627.48.
                if (pair.Length == 1) {
                    row.Cells[row.Cells.Count - 1].WidthF = width * 0.84f;
                }
                fields.Rows.Add(row);
            }
            // The header height is computed from the nominal 20 per row; value cells marked
            // CanGrow may still grow when printed.
            fields.HeightF = fields.Rows.Count * 20;
            header.Controls.Add(fields);
            y += fields.HeightF + 10;
        }

        // The heading needs columns but not Rows, so it can print even when no table follows.
        if (o.TableHeading is not null && o.Columns.Count > 0) {
            header.Controls.Add(new XRLabel {
                Name = "tableHeading",
                Text = o.TableHeading,
                Font = new Font("Arial", 10, FontStyle.Bold),
                LocationF = new PointF(0, y),
                SizeF = new SizeF(width, 20)
            });
            y += 22;
        }
        // The header band ends exactly at the running offset, so its height is letterhead, fields
        // and heading added together.
        header.HeightF = y;
        bands.Add(header);

        // Weights are relative. For weights 1, 2 and 1 (total 4) at width 747, the columns get
        // 186.75, 373.5 and 186.75. When there are no columns, total is 0, but hasTable is then
        // false, so no division by it happens.
        float total = o.Columns.Sum(c => c.Weight);
        bool hasTable = o.Columns.Count > 0 && o.Rows is not null;

        if (hasTable) {
            // Captions sit in the page header rather than the report header, so they print again
            // at the top of each page.
            PageHeaderBand page = new() { Name = "pageHeaderBand1", HeightF = 20 };
            XRTable captions = new() { Name = "captionsTable", LocationF = new PointF(0, 0), WidthF = width, HeightF = 20 };
            XRTableRow captionRow = new() { HeightF = 20 };
            foreach (ReportColumn c in o.Columns) {
                captionRow.Cells.Add(new() {
                    Text = c.Caption,
                    WidthF = width * c.Weight / total,
                    Font = Bold,
                    BackColor = Grey,
                    Padding = Padding,
                    Borders = BorderSide.All,
                    TextAlignment = c.Right ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft
                });
            }
            captions.Rows.Add(captionRow);
            page.Controls.Add(captions);
            bands.Add(page);

            DetailBand detail = new() { Name = "detailBand1", HeightF = 18 };
            XRTable detailTable = new() { Name = "detailTable", LocationF = new PointF(0, 0), WidthF = width, HeightF = 18 };
            XRTableRow detailRow = new() { HeightF = 18 };
            // Each detail cell uses the same width formula as its caption, so the data stays
            // aligned under its heading.
            foreach (ReportColumn c in o.Columns) {
                XRTableCell cell = new() {
                    WidthF = width * c.Weight / total,
                    Font = Body,
                    Padding = Padding,
                    Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                    TextAlignment = c.Right
                        ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft,
                    Multiline = true,
                    CanGrow = !c.Right
                };
                // The cell text comes from the current row's member named by Field, evaluated as
                // each row prints.
                cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + c.Field + "]"));
                if (c.Format is not null) {
                    // The format string is applied to the bound value, so numeric or date columns
                    // keep their raw value in the data.
                    cell.TextFormatString = c.Format;
                }
                detailRow.Cells.Add(cell);
            }
            detailTable.Rows.Add(detailRow);
            detail.Controls.Add(detailTable);
            bands.Add(detail);

            if (o.GroupField is not null) {
                // Rows are grouped by the GroupField member. RepeatEveryPage prints the group's
                // caption again when a group runs onto a new page.
                GroupHeaderBand group = new() { Name = "groupHeaderBand1", HeightF = 22, RepeatEveryPage = true };
                group.GroupFields.Add(new GroupField(o.GroupField));
                XRLabel groupLabel = new() {
                    Name = "groupLabel",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    BackColor = Color.FromArgb(222, 226, 244),
                    Padding = Padding,
                    Borders = BorderSide.All,
                    LocationF = new PointF(0, 2),
                    SizeF = new SizeF(width, 20)
                };
                groupLabel.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + o.GroupField + "]"));
                group.Controls.Add(groupLabel);
                bands.Add(group);
            }
        } else {
            // Without a table, this zero-height detail band keeps a detail band in the report
            // while printing nothing per row.
            bands.Add(new DetailBand { Name = "detailBand1", HeightF = 0 });
        }

        ReportFooterBand notes = new() { Name = "reportFooterBand1" };
        // Footer layout starts 8 units down and advances by fixed steps. The notes label takes 20
        // plus a 6 gap; each section takes a 20 heading plus a 30 body and an 8 gap (38).
        float footerY = 8;
        if (!string.IsNullOrWhiteSpace(o.Footer)) {
            notes.Controls.Add(new XRLabel {
                Name = "footerLabel",
                Text = o.Footer,
                Font = Bold,
                Multiline = true,
                CanGrow = true,
                LocationF = new PointF(0, footerY),
                SizeF = new SizeF(width, 20),
                Padding = Padding
            });
            footerY += 26;
        }
        // A section with blank text is dropped whole, heading included.
        foreach (ReportSection s in o.Sections.Where(s => !string.IsNullOrWhiteSpace(s.Text))) {
            notes.Controls.Add(new XRLabel {
                Text = s.Heading,
                Font = Bold,
                BackColor = Grey,
                Borders = BorderSide.All,
                Padding = Padding,
                LocationF = new PointF(0, footerY),
                SizeF = new SizeF(width, 20)
            });
            footerY += 20;
            notes.Controls.Add(new XRLabel {
                Text = s.Text,
                Font = Body,
                Multiline = true,
                CanGrow = true,
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                Padding = new PaddingInfo(6, 6, 4, 4),
                LocationF = new PointF(0, footerY),
                SizeF = new SizeF(width, 30)
            });
            footerY += 38;
        }
        // The band height comes from the nominal steps; body labels marked CanGrow may still grow
        // taller when printed.
        notes.HeightF = footerY;
        bands.Add(notes);

        PageFooterBand pageFooter = new() { Name = "pageFooterBand1", HeightF = 18 };
        // The left half of the page footer shows the print time; the right half shows page N of M.
        pageFooter.Controls.Add(new XRPageInfo {
            Name = "printedOnLabel",
            PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime,
            TextFormatString = "Printed on {0:dd-MMM-yyyy HH:mm}",
            Font = new Font("Arial", 8),
            LocationF = new PointF(0, 0),
            SizeF = new SizeF(width * 0.5f, 18)
        });
        pageFooter.Controls.Add(new XRPageInfo {
            Name = "pageInfoLabel",
            PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal,
            TextFormatString = "Page {0} of {1}",
            Font = new Font("Arial", 8),
            TextAlignment = TextAlignment.MiddleRight,
            LocationF = new PointF(width * 0.5f, 0),
            SizeF = new SizeF(width * 0.5f, 18)
        });
        bands.Add(pageFooter);

        report.Bands.AddRange(bands.ToArray());
        // Without a display name, it is the title, an underscore and today's date as yyyyMMdd.
        report.DisplayName = o.DisplayName ?? $"{o.Title}_{DateTime.Today:yyyyMMdd}";
        if (o.Rows is not null) {
            report.DataSource = o.Rows;
        }
        return report;
    }

    /// <summary>
    /// Shared static fonts, colour and padding are reused by every report this class builds. The
    /// padding's 100 DPI matches the report's hundredths-of-an-inch units.
    /// </summary>
    static readonly Font Body = new("Arial", 9);
    static readonly Font Bold = new("Arial", 9, FontStyle.Bold);
    static readonly Color Grey = Color.FromArgb(233, 233, 233);
    static readonly PaddingInfo Padding = new(4, 4, 2, 2, 100);

    /// <summary>
    /// Draws the 50-high band, a title at 56 (ends at 78) and a subtitle at 80 (ends at 96). It
    /// returns 102, which leaves a gap of 6 before the next content.
    /// </summary>
    static float Letterhead(ReportHeaderBand header, Options o, float width) {
        Color fill = Parse(o.BrandColor);
        // Text ink is white or near-black, whichever contrasts more with the fill. A white fill
        // gives contrast 1 with white, so dark ink is chosen.
        Color ink = Contrast(Color.White, fill) >= Contrast(Color.FromArgb(33, 37, 41), fill)
            ? Color.White : Color.FromArgb(33, 37, 41);

        XRPanel band = new() {
            Name = "brandBand",
            LocationF = new PointF(0, 0),
            SizeF = new SizeF(width, 50),
            BackColor = fill,
            Borders = BorderSide.None
        };
        // A missing, blank or unreadable picture path yields null, and the band falls back to
        // showing the organisation name.
        Image? picture = LoadPicture(o.BandPicturePath);
        if (picture is not null) {
            band.Controls.Add(new XRPictureBox {
                Name = "brandClient",
                ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(picture),
                Sizing = ImageSizeMode.Squeeze,
                LocationF = new PointF(6, 5),
                SizeF = new SizeF(Math.Min(width * 0.55f, 40f * picture.Width / picture.Height), 40),
                BackColor = Color.Transparent,
                Borders = BorderSide.None
            });
        }
        band.Controls.Add(new XRLabel {
            Name = "orgLabel",
            Text = picture is null ? o.Organisation : string.Empty,
            Font = new Font("Arial", 14, FontStyle.Bold),
            ForeColor = ink,
            BackColor = Color.Transparent,
            LocationF = new PointF(0, 4),
            SizeF = new SizeF(width * 0.6f, 42),
            Padding = new PaddingInfo(10, 4, 2, 2, 100),
            TextAlignment = TextAlignment.MiddleLeft
        });
        band.Controls.Add(new XRLabel {
            Name = "taglineLabel",
            Text = o.Tagline ?? string.Empty,
            Font = Body,
            ForeColor = ink,
            BackColor = Color.Transparent,
            Multiline = true,
            LocationF = new PointF(width * 0.6f, 4),
            SizeF = new SizeF(width * 0.4f, 42),
            Padding = new PaddingInfo(4, 10, 2, 2, 100),
            TextAlignment = TextAlignment.MiddleRight
        });
        header.Controls.Add(band);

        header.Controls.Add(new XRLabel {
            Name = "titleLabel",
            Text = o.Title.ToUpperInvariant(),
            Font = new Font("Arial", 11, FontStyle.Bold),
            TextAlignment = TextAlignment.MiddleCenter,
            Borders = BorderSide.Top | BorderSide.Bottom,
            LocationF = new PointF(0, 56),
            SizeF = new SizeF(width, 22)
        });
        header.Controls.Add(new XRLabel {
            Name = "subtitleLabel",
            Text = o.Subtitle ?? string.Empty,
            Font = Body,
            LocationF = new PointF(0, 80),
            SizeF = new SizeF(width, 16)
        });
        // The fixed offset must stay in step with the positions above if the title or subtitle
        // move.
        return 102;
    }

    /// <summary>
    /// The file is copied into memory, and the decoded image is copied into a new Bitmap. GDI+
    /// needs the source stream for an image's lifetime, so the copy lets both the stream and the
    /// decoded image be disposed. Only the listed exception types become null; any other exception
    /// propagates.
    /// </summary>
    static Image? LoadPicture(string? path) {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
            return null;
        }
        try {
            using MemoryStream stream = new(File.ReadAllBytes(path));
            using Image source = Image.FromStream(stream);
            return new Bitmap(source);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or ArgumentException or OutOfMemoryException) {
            return null;
        }
    }

    /// <summary>
    /// Any blank or unparseable value falls back to the default brand colour, so the caller always
    /// gets a usable colour.
    /// </summary>
    static Color Parse(string? hex) {
        try {
            return ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(hex)
                ? DefaultBrandColor : hex!);
        } catch (Exception) {
            return ColorTranslator.FromHtml(DefaultBrandColor);
        }
    }

    /// <summary>
    /// Computes sRGB relative luminance. Each channel is scaled to 0..1 and linearised, with a
    /// linear segment below 0.03928 and a 2.4 power curve above. The weights 0.2126, 0.7152 and
    /// 0.0722 then combine the channels, so white gives 1 and black gives 0.
    /// </summary>
    static double Luminance(Color c) {
        double L(int v) {
            double s = v / 255d;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
    }

    /// <summary>
    /// The ratio is ordered, so argument order does not matter. It runs from 1 (equal colours) up
    /// to 21, for white against black: 1.05 / 0.05.
    /// </summary>
    static double Contrast(Color a, Color b) {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
}
