using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // One money received over the counter - on account, or against a bill. It
    // posts a cash voucher (Dr the cash head / Cr the receivable) - the second
    // voucher of a credit bill. An overpayment leaves a negative receivable:
    // an advance the bookkeeping carries until it is applied or handed back.
    public class PosCollection : PosEntity
    {
        public DateTime DocumentDate { get; set; }

        /// <summary>
        /// The Range check rejects 0, so a collection cannot be saved without a customer.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "The Customer is required.")]
        public int CustomerId { get; set; }
        public PosCustomer Customer { get; set; }

        public int? SaleBillId { get; set; }
        public SaleBill SaleBill { get; set; }

        /// <summary>
        /// Lets a form bind 0 for "no bill": 0 writes null and null reads back as 0.
        /// </summary>
        [NotMapped]
        public int SaleBillIdOrZero
        {
            get => SaleBillId ?? 0;
            set => SaleBillId = value == 0 ? null : value;
        }

        /// <summary>
        /// Zero and negative amounts fail validation; money paid back goes through a return refund,
        /// not a negative collection.
        /// </summary>
        [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be above zero.")]
        public decimal Amount { get; set; }

        public PaymentMode PaymentMode { get; set; } = PaymentMode.Cash;

        [StringLength(60)]
        public string PaymentReference { get; set; }

        [StringLength(300)]
        public string Notes { get; set; }

        // a counter collection is charged to the cash the counter holds (null
        // off counter and in old rows)
        public int? CounterShiftId { get; set; }
    }
}
