using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// A node in the chart of accounts — e.g. "Current Assets", "Direct Expenses".
/// </summary>
public class AccountGroup : AccountingEntity
    {
        [Required(ErrorMessage = "The Code is required."), StringLength(20)]
        public string Code { get; set; } = string.Empty;

        [Required(ErrorMessage = "The Name is required."), StringLength(100)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Null marks a top-level group. Nothing here stops a group from becoming its own ancestor.
        /// </summary>
        public int? ParentGroupId { get; set; }
        public AccountGroup? Parent { get; set; }
        public List<AccountGroup> Children { get; set; } = [];

        /// <summary>
        /// The group's economic type. An account's type lives on the group;
        /// <see cref="AccountHead.AccountType"/> is derived from it, never stored on the account.
        /// </summary>
        public AccountType AccountType { get; set; } = AccountType.Expense;

        /// <summary>Protected from rename/delete — starter groups create these.</summary>
        public bool IsSystem { get; set; }

        /// <summary>The legacy group number — kept to support clean re-imports.</summary>
        public int? LegacyId { get; set; }

        /// <summary>
        /// Inactive groups stay in the table, so accounts and vouchers that point to them remain
        /// valid.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public List<AccountHead> Heads { get; set; } = [];

        [NotMapped]
        public string Display => Code + " - " + Name;
}
