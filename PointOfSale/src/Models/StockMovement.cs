using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // One row of the stock ledger: a product moving in (plus) or out (minus)
    // at a location, written by the document that moved it. The position of a
    // product at a location is the sum of its rows.
    public class StockMovement
    {
        public int Id { get; set; }

        // the document's date
        public DateTime Date { get; set; }

        public StockMovementKind Kind { get; set; }

        // the document that moved the stock (its id within its kind) and its number
        public int SourceId { get; set; }

        [StringLength(30)]
        public string? SourceNumber { get; set; }

        public int ProductId { get; set; }
        public Product? Product { get; set; }

        public int LocationId { get; set; }
        public StockLocation? Location { get; set; }

        // who the goods came from or went to - the customer, the supplier, the
        // other location of a transfer, or the reason of an adjustment
        [StringLength(200)]
        public string? Party { get; set; }

        // signed: plus for stock in, minus for stock out
        [Column(TypeName = "decimal(18,3)")]
        public decimal Quantity { get; set; }

        // the taxable value of one unit on the document's line
        public decimal UnitValue { get; set; }
    }
}
