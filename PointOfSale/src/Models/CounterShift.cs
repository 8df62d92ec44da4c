using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // A pay counter's cashier sitting, from opening the counter to handing
    // the cash over. While it is open its bills charge the cash to the shift,
    // and closing takes a cash count (expected = shift opening + counter cash
    // sales + collections - refunds). The cash is handed over from the
    // counter's shift - the opening head with no cash received, or the shift
    // it took the cash over from.
#if OTHER_VERSION // open or closed only: another version; the build uses ShiftStatus.cs (open, handed over, accepted)
    public enum ShiftStatus
    {
        /// <summary>
        /// A shift is either open or closed; bills can charge their cash only to an open shift.
        /// </summary>
        Open,
        Closed
    }
#endif

    public class CounterShift : PosEntity
    {
        public int CounterId { get; set; }
        public PosCounter Counter { get; set; }

        [Required, StringLength(256)]
        public string Cashier { get; set; } = string.Empty;

        public ShiftStatus Status { get; set; } = ShiftStatus.Open;

        public DateTime OpenedAt { get; set; }

        // the opening head: the cash drawer brought to the counter
        public decimal OpeningCash { get; set; }

        // the cash the opening cashier took over (a closed shift's id - null
        // when the session's cash came from the counter's opening head)
        public int? ReceivedFromShiftId { get; set; }

        public DateTime? ClosedAt { get; set; }

        // the figures of the shift's work, set at close from the shift's
        // bills, returns and collections
        public int BillCount { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal UpiSales { get; set; }
        public decimal OtherSales { get; set; }
        public decimal CreditSales { get; set; }
        public decimal SalarySales { get; set; }
        public decimal CashCollections { get; set; }
        public decimal CashRefunds { get; set; }
        /// <summary>
        /// Opening 500, cash sales 2,000, collections 300, refunds 100 give 500 + 2,000 + 300 - 100
        /// = 2,700.
        /// </summary>
        public decimal ExpectedCash { get; set; }

        // the count at close, and the closing cash over or short of it
        public decimal CountedCash { get; set; }
        /// <summary>
        /// Counted minus expected: counting 2,650 against 2,700 gives -50, a short.
        /// </summary>
        public decimal Difference { get; set; }

        // the denomination count at close: one "denomination x count" per
        // line, newline-joined - the audit of how the figure was counted
        [StringLength(200)]
        public string CashCount { get; set; }

        // between shifts, the cash moves through the handover: the role the
        // cash is handed to, the cashier it was handed to, and who accepted
        // it and when
        public HandoverRole HandoverRole { get; set; }

        [StringLength(256)]
        public string HandedTo { get; set; }

        /// <summary>
        /// Null until the receiving cashier accepts the cash, so a closed shift with no AcceptedAt
        /// is a handover still pending.
        /// </summary>
        public DateTime? AcceptedAt { get; set; }

        [StringLength(256)]
        public string AcceptedBy { get; set; }

        [StringLength(300)]
        public string Notes { get; set; }

        [NotMapped]
        public string Display => $"{SerialNumber} - {Counter?.Name ?? "counter"} - {Cashier}";
    }
}
