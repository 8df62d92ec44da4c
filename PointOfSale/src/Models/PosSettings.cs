using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PointOfSale.Models
{
    // The POS bill's heads: one row - the cash head the receipts post to, and
    // the revenue heads the sales, sales returns and purchases post to -
    // edited by the manager.
    //
    // CounterMode is the front-counter screen's mode: Off - no cash-up, no
    // handover; CashUp - a cash count at close; Relay - the full handover. It
    // lives in this one row so the counter screen and the gates read it from
    // here.
    public class PosSettings
    {
        /// <summary>
        /// Every read and write of the settings goes to this one key, so the table holds a single
        /// row; a second row with another Id would never be read.
        /// </summary>
        public const int SingleId = 1;

        /// <summary>
        /// The default head codes: the leading digit groups them (1 assets, 2 liabilities, 4
        /// income, 5 expenses), and each must match a head the chart of accounts holds.
        /// </summary>
        public const string DefaultCashCode           = "1101";
        public const string DefaultInputCgstCode      = "1401";
        public const string DefaultInputSgstCode      = "1402";
        public const string DefaultInputIgstCode      = "1403";
        public const string DefaultReceivableCode     = "1404";
        public const string DefaultOutputCgstCode     = "2401";
        public const string DefaultOutputSgstCode     = "2402";
        public const string DefaultOutputIgstCode     = "2403";
        public const string DefaultPayableCode        = "2404";
        public const string DefaultStaffRecoveryCode  = "2202";
        public const string DefaultSalesCode          = "4401";
        public const string DefaultSalesReturnCode    = "4402";
        public const string DefaultOtherChargesCode   = "4403";
        public const string DefaultPurchasesCode      = "5401";
        public const string DefaultStockLossCode      = "5402";
        public const string DefaultRoundOffCode       = "5403";

        // The default name of a default code.
        public static string DefaultNameFor(string code) => code switch
        {
            DefaultInputCgstCode     => "Input CGST",
            DefaultInputSgstCode     => "Input SGST",
            DefaultInputIgstCode     => "Input IGST",
            DefaultReceivableCode    => "Point Of Sale Customers",
            DefaultOutputCgstCode    => "Output CGST",
            DefaultOutputSgstCode    => "Output SGST",
            DefaultOutputIgstCode    => "Output IGST",
            DefaultPayableCode       => "Point Of Sale Suppliers",
            DefaultStaffRecoveryCode => "Payroll Deductions Payable",
            DefaultSalesCode         => "Point Of Sale Sales",
            DefaultSalesReturnCode   => "Point Of Sale Sales Returns",
            DefaultPurchasesCode     => "Point Of Sale Purchases",
            DefaultStockLossCode     => "Stock Loss and Gain",
            DefaultRoundOffCode      => "Round Off",
            DefaultOtherChargesCode  => "Point Of Sale Other Charges",
            _                        => null
        };

        /// <summary>
        /// Set to SingleId by default so a fresh settings object lands on the one row.
        /// </summary>
        public int Id { get; set; } = SingleId;

        // The head the cash of a sale posts to
        [Required, StringLength(20)]
        public string CashHeadCode { get; set; } = DefaultCashCode;

        /// <summary>
        /// Every head code is held at 20 characters or fewer, the same width as the PosPosting
        /// serial and voucher-number columns.
        /// </summary>
        [Required, StringLength(20)]
        public string SalesHeadCode { get; set; } = DefaultSalesCode;

        [Required, StringLength(20)]
        public string SalesReturnHeadCode { get; set; } = DefaultSalesReturnCode;

        [Required, StringLength(20)]
        public string PurchasesHeadCode { get; set; } = DefaultPurchasesCode;

        // Stock loss & gain: the short and the gain of a stock adjustment go
        // to this head.
        [Required, StringLength(20)]
        public string StockLossHeadCode { get; set; } = DefaultStockLossCode;

        // Round off: the fraction of a rupee a sale, a return or a purchase
        // carries is shown apart as Round Off and posted to this head.
        [Required, StringLength(20)]
        public string RoundOffHeadCode { get; set; } = DefaultRoundOffCode;

        // The other tax / charges row of a counter bill: the write-in label and
        // amount the salesman enters per bill. The amount goes to this head;
        // the label the salesman typed is carried on the bill itself.
        [Required, StringLength(20)]
        public string OtherChargesHeadCode { get; set; } = DefaultOtherChargesCode;

        // The control heads: the share a customer did not pay at the counter
        // posts to the receivable, a purchase to the payable; a customer's
        // advance sits on the receivable as a credit balance.
        [Required, StringLength(20)]
        public string ReceivableHeadCode { get; set; } = DefaultReceivableCode;

        /// <summary>
        /// A supplier's advance sits here as a debit balance, the mirror of the customer advance on
        /// the receivable.
        /// </summary>
        [Required, StringLength(20)]
        public string PayableHeadCode { get; set; } = DefaultPayableCode;

        // The head a payroll recovery posts to - the payroll's own
        // Deductions Payable head, reached by number so neither app needs a
        // reference to the other.
        [Required, StringLength(20)]
        public string StaffRecoveryHeadCode { get; set; } = DefaultStaffRecoveryCode;

        // The tax heads, split by place of supply: a bill within the state
        // posts CGST and SGST, an inter-state bill IGST.
        [Required, StringLength(20)]
        public string OutputCgstHeadCode { get; set; } = DefaultOutputCgstCode;

        [Required, StringLength(20)]
        public string OutputSgstHeadCode { get; set; } = DefaultOutputSgstCode;

        [Required, StringLength(20)]
        public string OutputIgstHeadCode { get; set; } = DefaultOutputIgstCode;

        [Required, StringLength(20)]
        public string InputCgstHeadCode { get; set; } = DefaultInputCgstCode;

        [Required, StringLength(20)]
        public string InputSgstHeadCode { get; set; } = DefaultInputSgstCode;

        [Required, StringLength(20)]
        public string InputIgstHeadCode { get; set; } = DefaultInputIgstCode;

        /// <summary>The bank head a deposit offset prefills.</summary>
        [StringLength(20)]
        public string BankHeadCode { get; set; }

        /// <summary>
        /// When false the documents are saved without their vouchers being posted at save time.
        /// </summary>
        public bool AutoPost { get; set; } = true;

        /// <summary>The front counter's mode: off (no cash-up, no handover -
        /// the back office runs the till), cash-up (a cash count at close),
        /// or relay (the full handover between a counter's shifts).</summary>
        public CounterMode CounterMode { get; set; } = CounterMode.Off;

        /// <summary>The sales incentive percentage, e.g. 1.5. Defaults to 0 —
        /// zero means no incentive is earned.</summary>
        [Column(TypeName = "decimal(5,2)")]
        [Range(typeof(decimal), "0", "100", ErrorMessage = "The Sales Incentive % must be between 0 and 100.")]
        public decimal IncentivePercent { get; set; }
    }
}
