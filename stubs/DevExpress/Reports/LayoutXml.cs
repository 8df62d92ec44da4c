// Part of the report stand-in: a report's layout saved as XML and read back: the report's properties,
// its bands and their controls (each element naming its ControlType), expression bindings, group fields
// and formatting rules. Data sources are not stored; a data source schema is kept as text.
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.Drawing;

namespace DevExpress.XtraReports.UI;

internal static class LayoutXml
{
    private const string Root = "XtraReportsLayoutSerializer";

    public static void Save(XtraReport report, Stream stream)
    {
        var root = Element(Root, report);
        root.SetAttributeValue("ControlType", $"{typeof(XtraReport).FullName}, {typeof(XtraReport).Assembly.FullName}");
        if (report.FormattingRuleSheet.Count > 0)
            root.Add(new XElement("FormattingRuleSheet", report.FormattingRuleSheet.Select((r, i) =>
                new XElement("Item" + (i + 1), new XAttribute("Name", r.Name ?? ""), new XAttribute("Condition", r.Condition), FormattingAttributes(r.Formatting)))));
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
    }

    public static void Load(XtraReport report, Stream stream)
    {
        var root = XDocument.Load(stream).Root ?? throw new FormatException("The layout file is empty.");
        if (root.Name.LocalName != Root) throw new FormatException("Not a report layout file.");
        var rules = root.Element("FormattingRuleSheet")?.Elements().Select(e =>
        {
            var rule = new FormattingRule { Name = (string?)e.Attribute("Name"), Condition = (string?)e.Attribute("Condition") ?? "" };
            if (e.Attribute("Font") is { } f) rule.Formatting.Font = DXFont.Parse(f.Value);
            if (e.Attribute("BackColor") is { } b) rule.Formatting.BackColor = ParseColor(b.Value);
            if (e.Attribute("ForeColor") is { } c) rule.Formatting.ForeColor = ParseColor(c.Value);
            if (e.Attribute("Visible") is { } v) rule.Formatting.Visible = bool.Parse(v.Value);
            return rule;
        }).ToList() ?? new();
        report.Bands.Clear();
        report.FormattingRuleSheet.Clear();
        foreach (var rule in rules) report.FormattingRuleSheet.Add(rule);
        Fill(report, root, rules);
    }

    // ---- writing ----

    private static XElement Element(string name, object control)
    {
        var element = new XElement(name);
        if (control is not XtraReport)
            element.SetAttributeValue("ControlType", control.GetType().Name);
        // Every public property that can be read and written is saved, default values too, and
        // appearance is read through its getter. A font or colour a control only inherited is
        // therefore saved as its own and, once loaded, no longer follows its parent; the real
        // layout writes only values that differ from the defaults.
        foreach (var property in Saved(control.GetType()))
        {
            var value = property.GetValue(control);
            if (value is not null && Write(value) is { } text)
                element.SetAttributeValue(property.Name, text);
        }
        if (control is XRControl xr)
        {
            // Rules are linked by name in one comma-separated attribute, and on load each name
            // takes the first sheet rule of that name. The real layout links controls to rules
            // through FormattingRuleLinks items that refer to the rule's Ref.
            if (xr.FormattingRules.Count > 0)
                element.SetAttributeValue("FormattingRules", string.Join(",", xr.FormattingRules.Select(r => r.Name)));
            if (xr.ExpressionBindings.Count > 0)
                element.Add(new XElement("ExpressionBindings", xr.ExpressionBindings.Select((b, i) => new XElement("Item" + (i + 1),
                    new XAttribute("EventName", b.EventName), new XAttribute("PropertyName", b.PropertyName), new XAttribute("Expression", b.Expression)))));
            if (control is GroupHeaderBand group && group.GroupFields.Count > 0)
                element.Add(new XElement("GroupFields", group.GroupFields.Select((g, i) => new XElement("Item" + (i + 1), new XAttribute("FieldName", g.FieldName)))));
            if (control is XRBarCode barcode)
                element.Add(new XElement("Symbology", new XAttribute("Name", barcode.Symbology.GetType().Name),
                    barcode.Symbology is QRCodeGenerator qr ? new object[] { new XAttribute("ErrorCorrectionLevel", qr.ErrorCorrectionLevel), new XAttribute("CompactionMode", qr.CompactionMode) } : null));
            var (collection, children) = control switch
            {
                XtraReport report => ("Bands", report.Bands.Cast<XRControl>()),
                XRTable table => ("Rows", table.Rows.Cast<XRControl>()),
                XRTableRow row => ("Cells", row.Cells.Cast<XRControl>()),
                _ => ("Controls", xr.Controls.AsEnumerable()),
            };
            var items = children.Select((c, i) => Element("Item" + (i + 1), c)).ToList();
            if (items.Count > 0) element.Add(new XElement(collection, items));
        }
        return element;
    }

    private static IEnumerable<PropertyInfo> Saved(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<NotSavedAttribute>() is null
                    && p.Name != nameof(XRBarCode.Symbology));

    private static XAttribute[] FormattingAttributes(Formatting f) => new[]
    {
        f.Font is null ? null : new XAttribute("Font", f.Font.ToString()),
        f.BackColor is null ? null : new XAttribute("BackColor", WriteColor(f.BackColor.Value)),
        f.ForeColor is null ? null : new XAttribute("ForeColor", WriteColor(f.ForeColor.Value)),
        f.Visible is null ? null : new XAttribute("Visible", f.Visible.Value),
    }.Where(a => a is not null).ToArray()!;

    private static string? Write(object value) => value switch
    {
        string s => s,
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        Color c => WriteColor(c),
        PointF p => string.Create(CultureInfo.InvariantCulture, $"{p.X}, {p.Y}"),
        SizeF s => string.Create(CultureInfo.InvariantCulture, $"{s.Width}, {s.Height}"),
        DXFont or DXMargins or PaddingInfo => value.ToString(),
        ImageSource image => Convert.ToBase64String(image.Data),
        _ => null,
    };

    private static string WriteColor(Color c) => c.IsNamedColor ? c.Name : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    // ---- reading ----

    private static void Fill(XRControl control, XElement element, List<FormattingRule> rules)
    {
        foreach (var attribute in element.Attributes())
        {
            if (attribute.Name.LocalName == "FormattingRules")
            {
                foreach (var name in attribute.Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (rules.FirstOrDefault(r => r.Name == name) is { } rule) control.FormattingRules.Add(rule);
                continue;
            }
            var property = control.GetType().GetProperty(attribute.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
            if (property is null || !property.CanWrite || property.GetCustomAttribute<NotSavedAttribute>() is not null) continue;
            property.SetValue(control, Read(property.PropertyType, attribute.Value));
        }
        foreach (var binding in element.Element("ExpressionBindings")?.Elements() ?? [])
            control.ExpressionBindings.Add(new ExpressionBinding((string?)binding.Attribute("EventName") ?? "BeforePrint",
                (string?)binding.Attribute("PropertyName") ?? "Text", (string?)binding.Attribute("Expression") ?? ""));
        if (control is GroupHeaderBand group)
            foreach (var field in element.Element("GroupFields")?.Elements() ?? [])
                group.GroupFields.Add(new GroupField((string?)field.Attribute("FieldName") ?? ""));
        // Only a QR code keeps its settings; any other symbology name comes back as a plain
        // Code128Generator, where the real layout restores whichever symbology was saved.
        if (control is XRBarCode barcode && element.Element("Symbology") is { } symbology)
            barcode.Symbology = (string?)symbology.Attribute("Name") == nameof(QRCodeGenerator)
                ? new QRCodeGenerator
                {
                    ErrorCorrectionLevel = Enum.Parse<QRCodeErrorCorrectionLevel>((string?)symbology.Attribute("ErrorCorrectionLevel") ?? "L"),
                    CompactionMode = Enum.Parse<QRCodeCompactionMode>((string?)symbology.Attribute("CompactionMode") ?? "Byte"),
                }
                : new Code128Generator();

        foreach (var collection in element.Elements().Where(e => e.Name.LocalName is "Bands" or "Controls" or "Rows" or "Cells"))
        {
            foreach (var item in collection.Elements())
            {
                var child = Create((string?)item.Attribute("ControlType") ?? throw new FormatException("A layout item has no ControlType."));
                Fill(child, item, rules);
                switch (control, child)
                {
                    case (XtraReport report, Band band): report.Bands.Add(band); break;
                    case (XRTable table, XRTableRow row): table.Rows.Add(row); break;
                    case (XRTableRow row, XRTableCell cell): row.Cells.Add(cell); break;
                    default: control.Controls.Add(child); break;
                }
            }
        }
    }

    private static XRControl Create(string controlType)
    {
        // Namespace and assembly are dropped, and the type is sought by its bare name among the
        // non-abstract XRControl types of this stub's own assembly, so a control class defined in
        // any other assembly cannot be loaded.
        var name = controlType.Split(',')[0].Trim().Split('.')[^1];
        var type = typeof(XRControl).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(XRControl).IsAssignableFrom(t) && !t.IsAbstract)
            ?? throw new FormatException($"Unknown control type '{controlType}' in the layout.");
        return (XRControl)Activator.CreateInstance(type)!;
    }

    private static object? Read(Type type, string text)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string)) return text;
        if (target == typeof(bool)) return bool.Parse(text);
        if (target == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
        if (target == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
        if (target.IsEnum) return Enum.Parse(target, text);
        if (target == typeof(Color)) return ParseColor(text);
        if (target == typeof(PointF)) { var v = Floats(text); return new PointF(v[0], v[1]); }
        if (target == typeof(SizeF)) { var v = Floats(text); return new SizeF(v[0], v[1]); }
        if (target == typeof(DXFont)) return DXFont.Parse(text);
        if (target == typeof(DXMargins)) return DXMargins.Parse(text);
        if (target == typeof(PaddingInfo)) return PaddingInfo.Parse(text);
        if (target == typeof(ImageSource)) return ImageSource.FromBytes(Convert.FromBase64String(text));
        return null;
    }

    private static float[] Floats(string text) => text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();

    private static Color ParseColor(string text) =>
        text.StartsWith('#') && text.Length == 9
            ? Color.FromArgb(Convert.ToInt32(text[1..], 16))
            : ColorTranslator.FromHtml(text);
}
