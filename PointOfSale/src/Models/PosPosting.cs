/*
 * Records, one row each, the accounting voucher a point-of-sale source document was posted as: the
 * source's kind, id and serial, the financial year, the voucher's id, number, date and amount, a
 * status that starts at Posted, and the number of any reversing voucher.
 */
using System.ComponentModel.DataAnnotations;

namespace PointOfSale.Models
{
    // One point-of-sale voucher - the posting ledger. Each row records the
    // accounting voucher a source document was posted as.
    public class PosPosting
    {
        /// <summary>
        /// The SourceKind values; the longest, "supplier-return", has 15 characters, inside the
        /// column's limit of 20.
        /// </summary>
        public const string Bill            = "bill";
        public const string BillReceipt     = "bill-receipt";
        public const string Return          = "return";
        public const string ReturnRefund    = "return-refund";
        public const string Inward          = "inward";
        public const string Adjustment      = "adjustment";
        public const string Collection      = "collection";
        public const string Payment         = "payment";
        public const string SupplierReturn  = "supplier-return";

        public int Id { get; set; }

        /// <summary>
        /// Holds one of the kind constants above; together with SourceId it names the document row
        /// that was posted.
        /// </summary>
        [StringLength(20)]
        public string SourceKind { get; set; } = string.Empty;

        public int SourceId { get; set; }

        [StringLength(20)]
        public string SourceSerial { get; set; } = string.Empty;

        [StringLength(30)]
        public string YearName { get; set; } = string.Empty;

        public int VoucherId { get; set; }

        [StringLength(20)]
        public string VoucherNumber { get; set; } = string.Empty;

        public DateTime VoucherDate { get; set; }

        public decimal Amount { get; set; }

        [StringLength(200)]
        public string Fingerprint { get; set; } = string.Empty;

        /// <summary>
        /// A new row starts as Posted unless another status is set.
        /// </summary>
        public PosPostingStatus Status { get; set; } = PosPostingStatus.Posted;

        // the voucher that reversed the posting
        [StringLength(20)]
        public string ReversalVoucherNumber { get; set; }

        public DateTime PostedUtc { get; set; }

        [StringLength(256)]
        public string PostedBy { get; set; }
    }
}
