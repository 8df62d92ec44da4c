using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // A POS sales invoice - alive while its lines stay. A bill to an
    // unregistered customer keeps its name, phone and GSTIN - a B2B invoice
    // carries its recipient's GSTIN.
    public class SaleBill : PosDocument
    {
        // who the bill is to - null / blank is the walk-in customer
        public int? CustomerId { get; set; }
        public PosCustomer Customer { get; set; }

        [NotMapped]
        public int CustomerIdOrZero
        {
            // 0 stands for the walk-in customer and is stored as null.
            get => CustomerId ?? 0;
            set => CustomerId = value == 0 ? null : value;
        }

        [StringLength(150)]
        public string CustomerName { get; set; }

        [StringLength(30)]
        public string CustomerPhone { get; set; }

        [StringLength(15)]
        public string CustomerGstin { get; set; }

        [StringLength(100)]
        public string SalesPerson { get; set; }

        // the staff page's employee who made the sale
        public int? SalesPersonEmployeeId { get; set; }

        [NotMapped]
        public int SalesPersonEmployeeIdOrZero
        {
            get => SalesPersonEmployeeId ?? 0;
            set => SalesPersonEmployeeId = value == 0 ? null : value;
        }

        public PaymentMode PaymentMode { get; set; } = PaymentMode.Cash;

        // the recovery half of the mode: a sale recovered from salary names
        // its employee and the amount recovered
        public int? StaffEmployeeId { get; set; }

        [NotMapped]
        public int StaffEmployeeIdOrZero
        {
            get => StaffEmployeeId ?? 0;
            set => StaffEmployeeId = value == 0 ? null : value;
        }

        /// <summary>
        /// The share of the bill taken out of the staff member's pay, not paid at the counter.
        /// </summary>
        public decimal RecoveredFromSalary { get; set; }

        /// <summary>
        /// The salary run that took the recovery, if one has.
        /// </summary>
        [StringLength(20)]
        public string SalaryRunNumber { get; set; }

        [StringLength(60)]
        public string PaymentReference { get; set; }

        // what was received for the bill at the counter - a credit bill
        // receives less; the shortfall posts to the receivable
        public decimal AmountReceived { get; set; }

        // the open order the bill converts; null if the bill is keyed cold
        public int? SalesOrderId { get; set; }
        public SalesOrder SalesOrder { get; set; }

        // the write-in extra tax / charges row the salesman sets per bill
        [StringLength(100)]
        public string OtherChargesLabel { get; set; }

        /// <summary>
        /// Cannot go below zero, so a discount cannot be slipped in through this row.
        /// </summary>
        [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The other tax / charges cannot be negative.")]
        public decimal OtherChargesAmount { get; set; }

        public override decimal OtherCharges => OtherChargesAmount;

        // the cashier's counter sitting the bill was rung on - its cash books
        // to that shift (null off a counter and on old rows)
        public int? CounterShiftId { get; set; }

        public List<SaleBillLine> Lines { get; set; } = new();

        public override IReadOnlyList<PosLine> AllLines => Lines;

        // what is still to pay - the credit of a credit bill (after any staff recovery)
        [NotMapped]
        public decimal Balance => TotalAmount - AmountReceived - RecoveredFromSalary;

        [NotMapped]
        public string Display => $"{SerialNumber} - {PartyName} ({DocumentDate:dd/MM/yyyy})";

        [NotMapped]
        public string PartyName => Customer?.Name
            ?? (string.IsNullOrWhiteSpace(CustomerName) ? "Walk-in customer" : CustomerName);
    }

    // One line of a sales bill.
    public class SaleBillLine : PosLine
    {
        public int SaleBillId { get; set; }
        public SaleBill SaleBill { get; set; }
    }
}
