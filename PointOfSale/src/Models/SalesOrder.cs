using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // A point-of-sale sales order - the customer's request, with the
    // customer's PO. It converts to a sales bill.
    public class SalesOrder : PosDocument
    {
        /// <summary>
        /// An order needs a customer: the Range check rejects 0, unlike a bill.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "The Customer is required.")]
        public int CustomerId { get; set; }
        public PosCustomer Customer { get; set; }

        [StringLength(40)]
        public string CustomerPoNo { get; set; }

        public DateTime? CustomerPoDate { get; set; }

        public DateTime? RequiredDate { get; set; }

        [StringLength(100)]
        public string SalesPerson { get; set; }

        // the staff page's employee who took the order
        public int? SalesPersonEmployeeId { get; set; }

        [NotMapped]
        public int SalesPersonEmployeeIdOrZero
        {
            get => SalesPersonEmployeeId ?? 0;
            set => SalesPersonEmployeeId = value == 0 ? null : value;
        }

        public SalesOrderStatus Status { get; set; } = SalesOrderStatus.Open;

        // the pick sheet
        [StringLength(20)]
        public string PickNumber { get; set; }

        public DateTime? PickListDate { get; set; }

        public DateTime? PickedOn { get; set; }

        [StringLength(256)]
        public string PickedBy { get; set; }

        // the bill the order became - its last conversion
        public int? SaleBillId { get; set; }

        [StringLength(20)]
        public string SaleBillNumber { get; set; }

        public List<SalesOrderLine> Lines { get; set; } = new();

        public override IReadOnlyList<PosLine> AllLines => Lines;

        [NotMapped]
        public bool IsLive => Status is SalesOrderStatus.Open or SalesOrderStatus.Picking or SalesOrderStatus.Picked;
    }

    // One line of a sales order. Quantity is what the order asks for.
    public class SalesOrderLine : PosLine
    {
        public int SalesOrderId { get; set; }
        public SalesOrder SalesOrder { get; set; }
    }
}
