using System.ComponentModel.DataAnnotations;

namespace PointOfSale.Models
{
    // One money sent to a supplier - on account, or as an advance. It posts
    // an out-flow voucher (Dr the supplier / Cr the cash head - a bank head
    // for a transfer). A supplier's debit balance is an advance until it is
    // applied.
    public class PosSupplierPayment : PosEntity
    {
        public DateTime DocumentDate { get; set; }

        [Range(1, int.MaxValue, ErrorMessage = "The Supplier is required.")]
        public int SupplierId { get; set; }
        public PosSupplier Supplier { get; set; }

        /// <summary>
        /// As with a collection, the amount must be at least 0.01.
        /// </summary>
        [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be above zero.")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Defaults to a bank transfer, so the voucher credits a bank head unless cash is picked.
        /// </summary>
        public PaymentMode PaymentMode { get; set; } = PaymentMode.BankTransfer;

        [StringLength(60)]
        public string PaymentReference { get; set; }

        [StringLength(300)]
        public string Notes { get; set; }
    }
}
