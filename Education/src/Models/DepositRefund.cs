using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// The caution deposit handed back on a No Due Certificate: the deposit held, less the dues the
/// certificate set off and any other deduction. The figures are settled by FeeRules.PrepareRefundAsync.
/// </summary>
public class DepositRefund : EduEntity
{
    /// <summary>The student the deposit was held for.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student the deposit was held for.</summary>
    public Student? Student { get; set; }

    /// <summary>The No Due Certificate the refund is made on.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The deposit is refunded on a No Due Certificate.")]
    public int NoDueCertificateId { get; set; }

    /// <summary>The No Due Certificate the refund is made on.</summary>
    public NoDueCertificate? NoDueCertificate { get; set; }

    /// <summary>The date it was paid back.</summary>
    public DateTime RefundDate { get; set; }

    /// <summary>The deposit held when the refund was made.</summary>
    public decimal DepositAmount { get; set; }

    /// <summary>The dues the No Due Certificate set off against the deposit.</summary>
    public decimal DuesAdjusted { get; set; }

    /// <summary>Anything else kept back from the deposit.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The other deduction cannot be negative.")]
    public decimal OtherDeduction { get; set; }

    /// <summary>What the other deduction is for.</summary>
    [StringLength(200)]
    public string? DeductionReason { get; set; }

    /// <summary>What is handed back: the deposit less the dues and the other deduction.</summary>
    public decimal RefundAmount { get; set; }

    /// <summary>How it was paid back.</summary>
    public PayMode PaymentMode { get; set; } = PayMode.Cash;

    /// <summary>The cheque, draft or transaction number.</summary>
    [StringLength(100)]
    public string? PaymentReference { get; set; }

    /// <summary>Optional notes.</summary>
    [StringLength(300)]
    public string? Notes { get; set; }
}
