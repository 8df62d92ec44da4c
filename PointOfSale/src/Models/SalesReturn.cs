using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // A POS sales return - alive while its lines stay. Rings off a bill or
    // stands alone; a refund goes back through the counter's cash drawer.
    public class SalesReturn : PosDocument
    {
        /// <summary>
        /// Null for a stand-alone return; the OrIdZero property binds it as 0.
        /// </summary>
        public int? SaleBillId { get; set; }
        public SaleBill SaleBill { get; set; }

        [NotMapped]
        public int SaleBillIdOrZero
        {
            get => SaleBillId ?? 0;
            set => SaleBillId = value == 0 ? null : value;
        }

        // the bill's customer, or the name off a stand-alone return
        public int? CustomerId { get; set; }
        public PosCustomer Customer { get; set; }

        [StringLength(150)]
        public string CustomerName { get; set; }

        [StringLength(200)]
        public string Reason { get; set; }

        /// <summary>
        /// Defaults to cash, so the refund comes out of the counter's drawer unless another mode is
        /// chosen.
        /// </summary>
        public PaymentMode RefundMode { get; set; } = PaymentMode.Cash;

        // the counter's cashier sitting the refund was paid from (null off a
        // counter and on old rows)
        public int? CounterShiftId { get; set; }

        public List<SalesReturnLine> Lines { get; set; } = new();

        public override IReadOnlyList<PosLine> AllLines => Lines;

        [NotMapped]
        public string PartyName => Customer?.Name
            ?? (string.IsNullOrWhiteSpace(CustomerName) ? "Walk-in customer" : CustomerName);
    }

    // One line of a sales return.
    public class SalesReturnLine : PosLine
    {
        public int SalesReturnId { get; set; }
        public SalesReturn SalesReturn { get; set; }
    }
}
