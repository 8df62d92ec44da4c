/*
 * Backs the ledger account page and checks each save against the account's group type, its
 * cash/bank kind and whether it is a system account. LoadLookupsAsync fills the group list.
 * SelectedGroup, GroupChoices, OnGroupChanged and ValidateEntityAsync all read that list, so it
 * must be loaded before they are used. ValidateEntityAsync opens its own context to check code
 * uniqueness and existing postings. The base page gets its list query, search, copying and change
 * fingerprint from the overrides at the end.
 */
using Accounting.Data;
using Accounting.Models;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.AccountingModule
{
    /// <summary>
    /// Ledger accounts - the chart of accounts. A system account comes with the books and is locked down to
    /// its name, code and description; anything already posted to, or given an opening balance, cannot change type.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/accounting/accounts")]
    public partial class AccountHeads : AccountingEntryPage<AccountHead>
    {
        /// <summary>
        /// Holds every group, inactive ones included, ordered by code; it stays empty until
        /// LoadLookupsAsync runs.
        /// </summary>
        private List<AccountGroup> groups = new();

        /// <summary>
        /// Pairs each validated property name with the selector of its input element.
        /// </summary>
        private static readonly (string Field, string CssSelector)[] ValidatedFields =
        {
            ("Code", "#headCodeInput"),
            ("Name", "#headNameInput"),
            ("AccountGroupId", "#headGroupInput")
        };

        /// <summary>
        /// An account with no loaded Group exports blank Group and Type cells rather than failing.
        /// </summary>
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new[]
        {
            Col("Account No", e => e.SerialNumber),
            Col("Code", e => e.Code),
            Col("Name", e => e.Name),
            Col("Group", e => e.Group?.Name),
            Col("Type", e => e.Group is { } g ? AccountTypes.Label(g.AccountType) : null),
            Col("Cash / Bank", e => Choices.Label(e.CashBankKind)),
            Col("Active", e => e.IsActive),
            Col("Description", e => e.Description),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal)
        };

        /// <summary>A system account keeps its group, cash/bank kind and active state.</summary>
        private bool IsSystemLocked => IsEditing && (Original?.IsSystem ?? false);

        /// <summary>
        /// This is null when no group is chosen or the id is missing from the loaded list.
        /// </summary>
        private AccountGroup? SelectedGroup => groups.FirstOrDefault(g => g.Id == Entity.AccountGroupId);

        private bool SelectedGroupIsAsset => SelectedGroup?.AccountType == AccountType.Asset;

        /// <summary>
        /// The active groups, plus the one the account already belongs to.
        /// </summary>
        private IEnumerable<AccountGroup> GroupChoices =>
            groups.Where(g => g.IsActive || g.Id == Entity.AccountGroupId);

        /// <summary>
        /// A cash/bank account is always an Asset: pick a non-Asset group and the kind drops back to none.
        /// </summary>
        private void OnGroupChanged()
        {
            // With no group selected this is also false, so clearing the group resets the
            // cash/bank kind too.
            if (!SelectedGroupIsAsset)
            {
                Entity.CashBankKind = CashBankKind.None;
            }
        }

        protected override async Task LoadLookupsAsync(AccountingDbContext context)
        {
            // Inactive groups are kept so an account whose group was later deactivated still finds
            // it.
            groups = await context.AccountGroups.AsNoTracking().OrderBy(g => g.Code).ToListAsync();
        }

        protected override async Task<bool> ValidateEntityAsync()
        {
            // Trimming before the duplicate check makes " A100 " collide with an existing "A100";
            // a null becomes an empty string.
            Entity.Code = Entity.Code?.Trim() ?? string.Empty;
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;

            await using var context = await DbFactory.CreateDbContextAsync();

            // Excluding the account's own Id lets an edit keep its current code without tripping
            // this check.
            var duplicate = await context.AccountHeads.AnyAsync(h => h.Code == Entity.Code && h.Id != Entity.Id);
            if (duplicate)
            {
                ShowError($"The code {Entity.Code} is already used by another account.");
                return false;
            }

            // This reads the in-memory list, so a group added after the page loaded counts as not
            // picked.
            var group = SelectedGroup;
            if (group is null)
            {
                ShowError("Pick the group the account belongs to.");
                return false;
            }

            // For example, Bank kind under a Liability group is rejected, while None is accepted
            // under any group.
            if (Entity.CashBankKind != CashBankKind.None && group.AccountType != AccountType.Asset)
            {
                ShowError("Only an Asset account can be a cash or bank account - pick an Asset group, or set Cash / Bank to none.");
                return false;
            }

            if (IsEditing && Original is not null)
            {
                // A system account keeps its group, cash/bank kind and active state - only its name, code and
                // description may change.
                if (Original.IsSystem && (Entity.AccountGroupId != Original.AccountGroupId
                    || Entity.CashBankKind != Original.CashBankKind
                    || !Entity.IsActive))
                {
                    ShowError("This account came with the books - only its name, code and description can be changed.");
                    return false;
                }

                // If the original group is missing from the list, before is null, its type
                // compares unequal and typeChanged becomes true, forcing the posting check.
                var before = groups.FirstOrDefault(g => g.Id == Original.AccountGroupId);
                // Moving between two Asset groups with the same kind gives false, so no database
                // queries run.
                var typeChanged = Entity.CashBankKind != Original.CashBankKind
                    || before?.AccountType != group.AccountType;

                // Once it is posted to, or opened with a balance, its type and cash/bank kind are fixed.
                if (typeChanged
                    && (await context.VoucherLines.AnyAsync(l => l.AccountHeadId == Entity.Id)
                        || await context.OpeningBalances.AnyAsync(o => o.AccountHeadId == Entity.Id)))
                {
                    ShowError("This account already has entries or an opening balance, so its type and cash/bank kind cannot change.");
                    return false;
                }
            }

            // A new account skips the edit checks and passes once the code, group and cash/bank
            // rules hold.
            return true;
        }

        protected override IQueryable<AccountHead> ApplySearch(IQueryable<AccountHead> query, string text)
        {
            // Each searched column, including the related group's name, is matched against the
            // same pattern.
            var pattern = LikePattern(text);
            return query.Where(h =>
                EF.Functions.Like(h.SerialNumber, pattern) ||
                EF.Functions.Like(h.Code, pattern) ||
                EF.Functions.Like(h.Name, pattern) ||
                EF.Functions.Like(h.Group.Name, pattern) ||
                EF.Functions.Like(h.Description, pattern));
        }

        /// <summary>
        /// Newest accounts come first; Id breaks ties between rows created at the same instant.
        /// </summary>
        protected override IQueryable<AccountHead> Query(AccountingDbContext context) =>
            context.AccountHeads.Include(h => h.Group)
                .OrderByDescending(h => h.CreatedUtc).ThenByDescending(h => h.Id);

        /// <summary>
        /// Only scalar fields are copied; the Group navigation is left unset on the copy.
        /// </summary>
        protected override AccountHead Clone(AccountHead source) => new()
        {
            Id = source.Id,
            SerialNumber = source.SerialNumber,
            Code = source.Code,
            Name = source.Name,
            AccountGroupId = source.AccountGroupId,
            CashBankKind = source.CashBankKind,
            IsSystem = source.IsSystem,
            IsActive = source.IsActive,
            Description = source.Description,
            IsDirectExpense = source.IsDirectExpense,
            LegacyGroupNo = source.LegacyGroupNo,
            LegacySubNo = source.LegacySubNo,
            CreatedUtc = source.CreatedUtc,
            CreatedBy = source.CreatedBy,
            UpdatedUtc = source.UpdatedUtc,
            UpdatedBy = source.UpdatedBy,
        };

        /// <summary>
        /// Serial number, IsSystem, legacy numbers and audit fields are left out, so a change to
        /// them alone leaves the fingerprint the same.
        /// </summary>
        protected override string Fingerprint(AccountHead e) => string.Join("|",
            e.Code, e.Name, e.AccountGroupId, e.CashBankKind, e.IsActive, e.Description, e.IsDirectExpense);

        protected override string DisplayName(AccountHead entity) => entity.Name;

        /// <summary>
        /// These values feed the base page's numbering and messages, with serial numbers prefixed
        /// "AH".
        /// </summary>
        protected override string SequenceKey => "AccountHead";
        protected override string SerialPrefix => "AH";
        protected override string EntityLabel => "ledger account";
    }
}
