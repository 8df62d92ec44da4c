using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// One account — a leaf sitting inside an <see cref="AccountGroup"/>, whose economic
/// type comes from the group. Flag <see cref="CashBankKind"/> when one account is the
/// cash bucket or a bank account.
/// </summary>
public class AccountHead : AccountingEntity
{
    [Required(ErrorMessage = "The Code is required."), StringLength(20)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required."), StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Zero is rejected: every account must belong to a group, because its type comes from that
    /// group.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Pick the group.")]
    public int AccountGroupId { get; set; }
    public AccountGroup? Group { get; set; }

    /// <summary>Set when this account is the cash bucket or a bank account.</summary>
    public CashBankKind CashBankKind { get; set; }

    /// <summary>Shipped with the starter chart — protected from rename and delete.</summary>
    public bool IsSystem { get; set; }

    [StringLength(200)]
    public string? Description { get; set; }

    /// <summary>
    /// Stored on the account itself, separately from the group's AccountType.
    /// </summary>
    public bool IsDirectExpense { get; set; }

    public bool IsActive { get; set; } = true;

    [NotMapped]
    public bool IsCashOrBank => CashBankKind != CashBankKind.None;

    /// <summary>
    /// The group's economic type — derived, never stored on the account. <c>null</c>
    /// when the group is not loaded.
    /// </summary>
    [NotMapped]
    public AccountType? AccountType => Group?.AccountType;

    [NotMapped]
    public string Display => Code + " - " + Name;

    /// <summary>The legacy group number — kept to support clean re-imports.</summary>
    public int? LegacyGroupNo { get; set; }

    /// <summary>The legacy sub-account number — kept to support clean re-imports.</summary>
    public int? LegacySubNo { get; set; }
}
