using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // Stock sent back to its supplier - alive while its lines stay. It may
    // be raised against a GRN or stand alone; the goods leave the POS stock.
    public class SupplierReturn : PosDocument
    {
        [Range(1, int.MaxValue, ErrorMessage = "The Supplier is required.")]
        public int SupplierId { get; set; }
        public PosSupplier Supplier { get; set; }

        /// <summary>
        /// Null for a return raised without a GRN.
        /// </summary>
        public int? StockInwardId { get; set; }
        public StockInward StockInward { get; set; }

        [NotMapped]
        public int StockInwardIdOrZero
        {
            get => StockInwardId ?? 0;
            set => StockInwardId = value == 0 ? null : value;
        }

        [StringLength(200)]
        public string Reason { get; set; }

        public List<SupplierReturnLine> Lines { get; set; } = new();

        public override IReadOnlyList<PosLine> AllLines => Lines;
    }

    // One line of a supplier return.
    public class SupplierReturnLine : PosLine
    {
        public int SupplierReturnId { get; set; }
        public SupplierReturn SupplierReturn { get; set; }
    }
}
