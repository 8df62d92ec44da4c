// Stands in for the DevExpress.XtraReports.UI bands: report header and footer, page header and footer,
// group header and detail, each a strip of controls with a height.
using System.Collections.ObjectModel;
using System.Drawing;

namespace DevExpress.XtraReports.UI
{
    public abstract class Band : XRControl
    {
        protected Band() => SizeF = new SizeF(0, 100);

        [NotSaved] public override float HeightF { get => SizeF.Height; set => SizeF = new SizeF(SizeF.Width, value); }
    }

    public class DetailBand : Band { }
    public class ReportHeaderBand : Band { }
    public class ReportFooterBand : Band { }
    public class PageHeaderBand : Band { }
    public class PageFooterBand : Band { }

    public class GroupHeaderBand : Band
    {
        public GroupFieldCollection GroupFields { get; } = new();
        public bool RepeatEveryPage { get; set; }
    }

    public class BandCollection : Collection<Band>
    {
        private readonly XtraReport owner;

        internal BandCollection(XtraReport owner) => this.owner = owner;

        public void AddRange(Band[] bands)
        {
            foreach (var band in bands) Add(band);
        }

        protected override void InsertItem(int index, Band item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }
}
