using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// One budget figure for an account — a planned amount, optionally scoped
/// to one cost centre and one voucher source.
/// </summary>
public class BudgetLine : AccountingEntity
{
    /// <summary>
    /// Null is the only way to say the figure covers every module; 0 is never stored.
    /// </summary>
    public VoucherSource? Module { get; set; }      // null = applies across all modules
    /// <summary>
    /// Turns the null module into 0 for controls that cannot hold null, and turns 0 back into null.
    /// For example, 0 gives null and (int)Manual gives Manual.
    /// </summary>
    [NotMapped]
    public int ModuleOrZero { get => Module.HasValue ? (int)Module.GetValueOrDefault() : 0; set => Module = value == 0 ? default(VoucherSource?) : (VoucherSource)value; }

    [Range(1, int.MaxValue, ErrorMessage = "The Account is required.")]
    public int AccountHeadId { get; set; }
    public AccountHead? AccountHead { get; set; }

    public int? CostCentreId { get; set; }
    public CostCentre? CostCentre { get; set; }
    /// <summary>
    /// Same zero-for-null mapping as ModuleOrZero: a cost centre id of 0 is saved as null, meaning
    /// no cost centre.
    /// </summary>
    [NotMapped]
    public int CostCentreIdOrZero { get => CostCentreId.GetValueOrDefault(); set => CostCentreId = value == 0 ? default(int?) : value; }

    /// <summary>
    /// The lower limit is 0.01, so a zero budget is rejected. Leaving the line out is how "no
    /// budget" is shown.
    /// </summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be above zero.")]
    public decimal Amount { get; set; }

    [StringLength(200)]
    public string? Notes { get; set; }
}
