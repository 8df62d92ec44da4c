// Stands in for the DevExpress.XtraReports.UI object model the reports are built from in code: controls
// (labels, tables, panels, pictures, page info, barcodes), bands, expression bindings, group fields and
// formatting rules. Appearance a control leaves unset (font, colours, borders, padding, alignment) comes
// from the control it sits in, as in the real model.
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.Drawing;

namespace DevExpress.XtraReports.UI
{
    /// <summary>Marks a property the layout file does not store (it is derived from another).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class NotSavedAttribute : Attribute { }

    public class XRControl
    {
        private DXFont? font;
        private Color? foreColor, backColor, borderColor;
        private BorderSide? borders;
        private PaddingInfo? padding;
        private TextAlignment? textAlignment;

        public XRControl()
        {
            Controls = new XRControlCollection(this);
        }

        public string? Name { get; set; }
        public virtual string? Text { get; set; }
        public string? TextFormatString { get; set; }
        public bool Visible { get; set; } = true;
        public bool CanGrow { get; set; } = true;
        public bool Multiline { get; set; }
        public bool WordWrap { get; set; } = true;
        public bool KeepTogether { get; set; }

        public PointF LocationF { get; set; }
        public SizeF SizeF { get; set; } = new(100, 23);

        [NotSaved] public RectangleF BoundsF { get => new(LocationF, SizeF); set { LocationF = value.Location; SizeF = value.Size; } }
        [NotSaved] public float LeftF { get => LocationF.X; set => LocationF = new PointF(value, LocationF.Y); }
        [NotSaved] public float TopF { get => LocationF.Y; set => LocationF = new PointF(LocationF.X, value); }
        [NotSaved] public virtual float WidthF { get => SizeF.Width; set => SizeF = new SizeF(value, SizeF.Height); }
        [NotSaved] public virtual float HeightF { get => SizeF.Height; set => SizeF = new SizeF(SizeF.Width, value); }
        [NotSaved] public float RightF => LocationF.X + SizeF.Width;
        [NotSaved] public float BottomF => LocationF.Y + SizeF.Height;

        public DXFont Font { get => font ?? Parent?.Font ?? Defaults.Font; set => font = value; }
        public Color ForeColor { get => foreColor ?? Parent?.ForeColor ?? Color.Black; set => foreColor = value; }
        public Color BackColor { get => backColor ?? (InheritsBackColor ? Parent?.BackColor : null) ?? Color.Transparent; set => backColor = value; }
        public Color BorderColor { get => borderColor ?? Parent?.BorderColor ?? Color.Black; set => borderColor = value; }
        public BorderSide Borders { get => borders ?? (InheritsBorders ? Parent?.Borders : null) ?? BorderSide.None; set => borders = value; }
        public PaddingInfo Padding { get => padding ?? (InheritsBorders ? Parent?.Padding : null) ?? default; set => padding = value; }
        public TextAlignment TextAlignment { get => textAlignment ?? Parent?.TextAlignment ?? TextAlignment.TopLeft; set => textAlignment = value; }

        /// <summary>Table rows and cells take their table's borders, padding and shading; other controls do not.</summary>
        private protected virtual bool InheritsBorders => false;
        private protected virtual bool InheritsBackColor => false;

        [NotSaved] public XRControl? Parent { get; internal set; }
        [NotSaved] public XtraReport? RootReport => this as XtraReport ?? Parent?.RootReport;

        public XRControlCollection Controls { get; }
        public ExpressionBindingCollection ExpressionBindings { get; } = new();
        public FormattingRuleCollection FormattingRules { get; } = new();

        /// <summary>The control of that name here or (when asked) anywhere below.</summary>
        public XRControl? FindControl(string name, bool ignoreCase)
        {
            foreach (var child in ChildControls)
            {
                if (string.Equals(child.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return child;
                if (child.FindControl(name, ignoreCase) is { } found)
                    return found;
            }
            return null;
        }

        /// <summary>What this control holds: its controls, or a table's rows and a row's cells.</summary>
        internal virtual IEnumerable<XRControl> ChildControls => Controls;

        /// <summary>
        /// This method does nothing, and XRControl here implements no IDisposable; the real
        /// XRControl derives from Component, which implements IDisposable.
        /// </summary>
        public virtual void Dispose() { }
    }

    internal static class Defaults
    {
        public static readonly DXFont Font = new("Arial", 9.75f);
    }

    public class XRControlCollection : Collection<XRControl>
    {
        private readonly XRControl owner;

        internal XRControlCollection(XRControl owner) => this.owner = owner;

        public void AddRange(IEnumerable<XRControl> controls)
        {
            foreach (var control in controls) Add(control);
        }

        protected override void InsertItem(int index, XRControl item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class XRLabel : XRControl { }

    public class XRPanel : XRControl { }

    public class XRPageInfo : XRControl
    {
        public PageInfo PageInfo { get; set; } = PageInfo.NumberOfTotal;
    }

    public class XRPictureBox : XRControl
    {
        public ImageSource? ImageSource { get; set; }
        public ImageSizeMode Sizing { get; set; } = ImageSizeMode.Normal;
    }

    public class XRBarCode : XRControl
    {
        public XRBarCode() => SizeF = new SizeF(200, 60);

        public BarCodeGeneratorBase Symbology { get; set; } = new Code128Generator();
        public bool AutoModule { get; set; }
        public bool ShowText { get; set; } = true;
        public TextAlignment Alignment { get; set; } = TextAlignment.TopLeft;
    }

    public class XRTable : XRControl
    {
        public XRTable() => Rows = new XRTableRowCollection(this);

        public XRTableRowCollection Rows { get; }

        internal override IEnumerable<XRControl> ChildControls => Rows;
    }

    public class XRTableRowCollection : Collection<XRTableRow>
    {
        private readonly XRTable owner;

        internal XRTableRowCollection(XRTable owner) => this.owner = owner;

        protected override void InsertItem(int index, XRTableRow item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class XRTableRow : XRControl
    {
        public XRTableRow()
        {
            Cells = new XRTableCellCollection(this);
            SizeF = new SizeF(100, 25);
        }

        public XRTableCellCollection Cells { get; }

        internal override IEnumerable<XRControl> ChildControls => Cells;
        private protected override bool InheritsBorders => true;
        private protected override bool InheritsBackColor => true;
    }

    public class XRTableCellCollection : Collection<XRTableCell>
    {
        private readonly XRTableRow owner;

        internal XRTableCellCollection(XRTableRow owner) => this.owner = owner;

        protected override void InsertItem(int index, XRTableCell item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class XRTableCell : XRControl
    {
        private protected override bool InheritsBorders => true;
        private protected override bool InheritsBackColor => true;
    }

    /// <summary>Sets a property from an expression when the control prints, e.g. Text from "[Amount]".</summary>
    public class ExpressionBinding
    {
        public ExpressionBinding() { }

        public ExpressionBinding(string propertyName, string expression) : this("BeforePrint", propertyName, expression) { }

        public ExpressionBinding(string eventName, string propertyName, string expression)
        {
            EventName = eventName;
            PropertyName = propertyName;
            Expression = expression;
        }

        public string EventName { get; set; } = "BeforePrint";
        public string PropertyName { get; set; } = "Text";
        public string Expression { get; set; } = string.Empty;
    }

    public class ExpressionBindingCollection : Collection<ExpressionBinding> { }

    /// <summary>
    /// Only the field name is kept. The real GroupField also has a SortOrder, ascending by default,
    /// so groups built on this stub carry no sort direction.
    /// </summary>
    public class GroupField
    {
        public GroupField() { }

        public GroupField(string fieldName) => FieldName = fieldName;

        public string FieldName { get; set; } = string.Empty;
    }

    public class GroupFieldCollection : Collection<GroupField> { }

    /// <summary>Changes how a control prints for the rows its Condition holds for.</summary>
    public class FormattingRule
    {
        public string? Name { get; set; }
        public string Condition { get; set; } = string.Empty;
        public Formatting Formatting { get; } = new();
    }

    /// <summary>
    /// Only Font, BackColor, ForeColor and Visible are held, with Visible as a nullable bool. The
    /// real Formatting also carries borders, padding and text alignment, and its Visible is a
    /// DefaultBoolean.
    /// </summary>
    public class Formatting
    {
        public DXFont? Font { get; set; }
        public Color? BackColor { get; set; }
        public Color? ForeColor { get; set; }
        public bool? Visible { get; set; }
    }

    public class FormattingRuleCollection : Collection<FormattingRule> { }

    public class FormattingRuleSheet : Collection<FormattingRule> { }
}
