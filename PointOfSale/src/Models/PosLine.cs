using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // A line of any point-of-sale document - a product, typed or off a
    // barcode.
    public abstract class PosLine
    {
        public int Id { get; set; }

        public int ProductId { get; set; }
        public Product Product { get; set; }

        // The product's name at the time of the line: the bill prints the
        // description as set at sale time, not the product's current name - a
        // later product amendment never re-words the bill.
        [StringLength(200)]
        public string Description { get; set; }

        /// <summary>
        /// Three decimal places so loose goods sold by weight or volume can carry fractions such as
        /// 1.250.
        /// </summary>
        [Column(TypeName = "decimal(18,3)")]
        public decimal Quantity { get; set; }

        // the rate the line is written in - tax-inclusive for a tax-inclusive
        // bill, exactly as typed
        public decimal Rate { get; set; }

        /// <summary>
        /// Stored as decimal(5,2), so the percentage keeps two places and stays below 1000.
        /// </summary>
        [Column(TypeName = "decimal(5,2)")]
        public decimal DiscountPercent { get; set; }

        [Column(TypeName = "decimal(5,2)")]
        public decimal GstPercent { get; set; }

        // the rate, the quantity, less the discount
        public decimal TaxableAmount { get; set; }

        // CGST + SGST for an intra-state bill, IGST for an inter-state one
        public decimal TaxAmount { get; set; }

        // taxable plus tax - what the line adds to the bill
        public decimal Amount { get; set; }

        // the bin the line is for; empty for a plain line
        [StringLength(30)]
        public string BinId { get; set; }

        // the batch the line is booked under (blank for a non-batch line)
        [StringLength(30)]
        public string BatchNo { get; set; }

        // the expiry date of the line's batch
        public DateTime? ExpiryDate { get; set; }

        // the order the lines were entered
        public int SortOrder { get; set; }
    }
}
