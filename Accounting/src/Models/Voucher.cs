using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// A journal voucher header with its debit/credit <see cref="VoucherLine"/>s.
/// </summary>
public class Voucher : AccountingEntity
    {
        /// <summary>
        /// Receipt is the default type, so a voucher built without a type is saved as a receipt.
        /// </summary>
        public VoucherType VoucherType { get; set; } = VoucherType.Receipt;

        [Column(TypeName = "date")]
        public DateTime Date { get; set; } = DateTime.Today;

        [StringLength(500)]
        public string? Narration { get; set; }

        [StringLength(50)]
        public string? ReferenceNo { get; set; }      // cheque / UTR / ref

        public VoucherSource Source { get; set; } = VoucherSource.Manual;

        /// <summary>
        /// For auto-posts, the source document's reference. Null for manual/legacy vouchers.
        /// </summary>
        [StringLength(100)]
        public string? SourceRef { get; set; }

        /// <summary>
        /// New vouchers start as Posted, not as a draft.
        /// </summary>
        public VoucherStatus Status { get; set; } = VoucherStatus.Posted;

        /// <summary>
        /// Id of the original voucher this one reverses; null when it reverses none.
        /// </summary>
        public int? ReversalOfId { get; set; }
        public Voucher? ReversalOf { get; set; }

        /// <summary>Whether this voucher reverses another.</summary>
        public bool IsReversal => ReversalOfId is not null;

        /// <summary>
        /// Which kind of contra this voucher is; null where it does not apply.
        /// </summary>
        public ContraKind? ContraKind { get; set; }

        /// <summary>
        /// Stored apart from the lines and not worked out here, so whoever changes the lines has to
        /// keep it in step.
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>The legacy voucher id, kept as text. Null for vouchers with no legacy counterpart.</summary>
        [StringLength(60)]
        public string? LegacyId { get; set; }

        // ----- Single-entry surface -----
        // Projected at the read layer rather than persisted columns.
        [NotMapped]
        public int SettlementHeadId { get; set; }
        [NotMapped]
        public int CounterHeadId { get; set; }
        [NotMapped]
        public decimal Amount { get; set; }

            /// <summary>The voucher's debit/credit lines.</summary>
            public List<VoucherLine> Lines { get; set; } = [];
}

/// <summary>One debit/credit row of a voucher.</summary>
public class VoucherLine
    {
        /// <summary>
        /// Lines are separate rows keyed by VoucherId. LineNo keeps the order and is not checked
        /// for duplicates.
        /// </summary>
        public int Id { get; set; }
        public int VoucherId { get; set; }
        public Voucher? Voucher { get; set; }
        public int LineNo { get; set; }

        [Range(1, int.MaxValue, ErrorMessage = "Pick the account.")]
        public int AccountHeadId { get; set; }
        public AccountHead? AccountHead { get; set; }

        /// <summary>
        /// Both amounts are stored with no rule here that only one of them is set, or that they are
        /// not negative.
        /// </summary>
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }

        [StringLength(200)]
        public string? Narration { get; set; }

        public int? CostCentreId { get; set; }
        public CostCentre? CostCentre { get; set; }

        // Projected at the read layer, not a persisted column.
        [NotMapped]
        public decimal Amount { get; set; }
}
