using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// A caution deposit taken from a student - held for the student and handed back, less what is
/// owed, on a No Due Certificate when the student leaves.
/// </summary>
public class CautionDeposit : EduEntity
{
    /// <summary>The student the deposit is held for.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student the deposit is held for.</summary>
    public Student? Student { get; set; }

    /// <summary>The date it was received.</summary>
    public DateTime DepositDate { get; set; }

    /// <summary>The amount received.</summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be above zero.")]
    public decimal Amount { get; set; }

    /// <summary>How it was paid.</summary>
    public PayMode PaymentMode { get; set; } = PayMode.Cash;

    /// <summary>The cheque, draft or transaction number.</summary>
    [StringLength(100)]
    public string? PaymentReference { get; set; }

    /// <summary>Optional notes.</summary>
    [StringLength(300)]
    public string? Notes { get; set; }
}
