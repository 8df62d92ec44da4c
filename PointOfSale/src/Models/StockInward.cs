using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // A POS inward document - the supplier's bill; alive while its lines stay.
    public class StockInward : PosDocument
    {
        // the supplier's master
        [Range(1, int.MaxValue, ErrorMessage = "The Supplier is required.")]
        public int SupplierId { get; set; }
        public PosSupplier Supplier { get; set; }

        // the supplier's own bill - the inward carries it
        [StringLength(40)]
        public string SupplierBillNo { get; set; }

        public DateTime? SupplierBillDate { get; set; }

        public List<StockInwardLine> Lines { get; set; } = new();

        public override IReadOnlyList<PosLine> AllLines => Lines;

        // the serial, the date, the supplier and the supplier's bill number
        [NotMapped]
        public string Display => $"{SerialNumber} - {DocumentDate:dd/MM/yyyy}"
            + (Supplier == null ? string.Empty : " - " + Supplier.Name)
            + (string.IsNullOrWhiteSpace(SupplierBillNo) ? string.Empty : " - bill " + SupplierBillNo);
    }

    // One line of a stock inward.
    public class StockInwardLine : PosLine
    {
        public int StockInwardId { get; set; }
        public StockInward StockInward { get; set; }
    }
}
