using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// An opening balance — what an account carries into the ledger at go-live,
/// as a debit or a credit. <c>Debit</c> and <c>Credit</c> are both stored.
/// </summary>
public class OpeningBalance : AccountingEntity
{
    /// <summary>
    /// Zero is rejected, so an unset account id fails validation instead of reaching the database.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Pick the account.")]
    public int AccountHeadId { get; set; }
    /// <summary>
    /// Null unless the navigation is loaded; the id alone is what gets saved.
    /// </summary>
    public AccountHead? AccountHead { get; set; }

    /// <summary>The debit amount.</summary>
    [Range(0, 9999999999999.99, ErrorMessage = "The Debit cannot be negative.")]
    public decimal Debit { get; set; }

    /// <summary>The credit amount.</summary>
    [Range(0, 9999999999999.99, ErrorMessage = "The Credit cannot be negative.")]
    public decimal Credit { get; set; }

    /// <summary>As of date of the balance.</summary>
    [Column(TypeName = "date")]
    public DateTime AsOfDate { get; set; }

    /// <summary>Where this row came from — a clean entry or a legacy import.</summary>
    public OpeningBalanceSource Source { get; set; } = OpeningBalanceSource.Manual;

    /// <summary>
    /// The legacy account number this row was carried in from. Nullable:
    /// manually-entered rows have no legacy number.
    /// </summary>
    public int? LegacyId { get; set; }
}
