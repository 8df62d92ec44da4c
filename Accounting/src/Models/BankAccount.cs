using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// The bank-side details for one <see cref="AccountHead"/> — branch, account
/// number, IFSC.
/// </summary>
public class BankAccount : AccountingEntity
{
    [Required(ErrorMessage = "The Bank is required."), StringLength(100)]
    public string BankName { get; set; } = string.Empty;     // e.g. "HDFC Bank"

    [StringLength(100)]
    public string? Branch { get; set; }

    [StringLength(30)]
    public string? AccountNumber { get; set; }

    [StringLength(20)]
    public string? IfscCode { get; set; }

    /// <summary>
    /// Inactive rows are kept so that the linked account head and its history still resolve.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The <see cref="AccountHead"/> this bank account's balance lives on.
    /// </summary>
    public int AccountHeadId { get; set; }
    public AccountHead? AccountHead { get; set; }

    /// <summary>
    /// The legacy bank account id this row was carried in from. Nullable:
    /// manually-entered rows have no legacy number.
    /// </summary>
    public int? LegacyId { get; set; }

    /// <summary>
    /// Falls back to the bank name alone when there is no account number, so the display never ends
    /// with a trailing space.
    /// </summary>
    [NotMapped]
    public string Display => string.IsNullOrWhiteSpace(AccountNumber) ? BankName : BankName + " " + AccountNumber;
}
