using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// Money received against a fee invoice. A receipt set off against the caution deposit by a No Due
/// Certificate carries <see cref="PayMode.Deposit"/>; a cancelled receipt stays on file and counts
/// for nothing.
/// </summary>
public class FeeReceipt : EduEntity
{
    /// <summary>The invoice paid.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Fee Invoice is required.")]
    public int FeeInvoiceId { get; set; }

    /// <summary>The invoice paid.</summary>
    public FeeInvoice? FeeInvoice { get; set; }

    /// <summary>The student who paid.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student who paid.</summary>
    public Student? Student { get; set; }

    /// <summary>The date the money was received.</summary>
    public DateTime ReceiptDate { get; set; }

    /// <summary>The amount received.</summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be above zero.")]
    public decimal Amount { get; set; }

    /// <summary>How it was paid.</summary>
    public PayMode PaymentMode { get; set; } = PayMode.Cash;

    /// <summary>The cheque, draft or transaction number.</summary>
    [StringLength(100)]
    public string? PaymentReference { get; set; }

    /// <summary>Whether the receipt was cancelled.</summary>
    public bool IsCancelled { get; set; }

    /// <summary>Why it was cancelled.</summary>
    [StringLength(200)]
    public string? CancelReason { get; set; }

    /// <summary>Optional notes.</summary>
    [StringLength(300)]
    public string? Notes { get; set; }
}
