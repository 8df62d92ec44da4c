using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // What a point-of-sale document carries beyond its kind: the working date,
    // the location, the write-time figures (GST set on or off, sub-total, bill
    // discount, taxes, round-off, total) and its lines.
    public abstract class PosDocument : PosEntity
    {
        [NotMapped]
        public abstract IReadOnlyList<PosLine> AllLines { get; }

        public DateTime DocumentDate { get; set; }

        public int LocationId { get; set; }
        public StockLocation Location { get; set; }

        [StringLength(300)]
        public string Notes { get; set; }

        /// <summary>
        /// Picks the tax columns: an intra-state document fills CGST and SGST, an inter-state one
        /// IGST.
        /// </summary>
        public bool InterState { get; set; }

        // whether the line rates are tax-inclusive - recorded so a bill's
        // print shows what was entered
        public bool TaxInclusive { get; set; }

        public decimal SubTotal { get; set; }

        public decimal DiscountAmount { get; set; }

        // the other tax / charges row the salesman writes in, per bill - folded
        // into the total, carried in its own column
        [NotMapped]
        public virtual decimal OtherCharges => 0;

        public decimal CgstAmount { get; set; }

        public decimal SgstAmount { get; set; }

        public decimal IgstAmount { get; set; }

        public decimal RoundOff { get; set; }

        public decimal TotalAmount { get; set; }

        // the printed slip's GST row - the three columns added up
        [NotMapped]
        public decimal TaxTotal => CgstAmount + SgstAmount + IgstAmount;
    }
}
