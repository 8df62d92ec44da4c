/*
 * Runs the account-group entry page by filling in the hooks of a generic accounting entry page.
 * The lookup load keeps every group in memory, ordered by code, and that list feeds both the
 * inside-group choices and the loop checks. Validation trims the text fields and checks code
 * uniqueness against the database. It then rejects loops, copies the parent's type, and blocks
 * edits to seeded groups beyond name and code, or type changes on groups that still hold accounts
 * or sub-groups. The remaining overrides supply the search filter, list query, copy, change
 * fingerprint and export columns.
 */
using Accounting.Data;
using Accounting.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
///     Tree of account groups. A main group sets the account type; a sub-group takes its type from
///     the group it sits inside, and accounts hang off the group they belong to.
///
///     Seeded groups (IsSystem) keep their type, their place in the chart and their active state;
///     only their name and code can change.
/// </summary>
[Authorize(Policy = "PageAccess")]
public partial class AccountGroups : AccountingEntryPage<AccountGroup>
{
    // Every group, for the inside-group choices; a group may not sit inside itself or one of its
    // own descendants.
    private List<AccountGroup> groups = new();

    private static readonly (string, string)[] ValidatedFields =
    [
        ("Code", "#groupCodeInput"),
        ("Name", "#groupNameInput")
    ];

    protected override string SequenceKey => "AccountGroup";
    protected override string SerialPrefix => "AG";
    protected override string EntityLabel => "account group";
    protected override string DisplayName(AccountGroup entity) => entity.Name;

    /// <summary>Seeded groups - only their name and code can change.</summary>
    private bool IsSystemLocked => IsEditing && (Original?.IsSystem ?? false);

    /// <summary>
    /// Only active groups are offered; when editing, the group itself and everything below it are
    /// dropped, so no choice can form a loop.
    /// </summary>
    private IEnumerable<AccountGroup> ParentChoices => groups
        .Where(g => g.IsActive && (!IsEditing || (g.Id != Entity.Id && !IsDescendantOf(g, Entity.Id))));

    /// <summary>
    /// Walks up the parent chain through the in-memory list. Example: C sits in B and B in A; for C
    /// and A's id it checks B, then A, and returns true. The walk stops with false when a parent is
    /// missing from the list.
    /// </summary>
    private bool IsDescendantOf(AccountGroup group, int ancestorId)
    {
        int? parentId = group.ParentGroupId;
        while (parentId is not null)
        {
            if (parentId == ancestorId) return true;
            parentId = groups.FirstOrDefault(g => g.Id == parentId)?.ParentGroupId;
        }
        return false;
    }

    /// <summary>
    /// With no parent, or a parent not in the list, the current type stays, so a main group keeps
    /// the type chosen for it.
    /// </summary>
    private void OnParentChanged()
    {
        // A group's type is its parent's type.
        if (Entity.ParentGroupId is { } parentId
            && groups.FirstOrDefault(g => g.Id == parentId) is { } parent)
            Entity.AccountType = parent.AccountType;
    }

    protected override async Task LoadLookupsAsync(AccountingDbContext context)
    {
        // Read without tracking, so later saves cannot clash with these copies.
        groups = await context.AccountGroups.AsNoTracking().OrderBy(g => g.Code).ToListAsync();
    }

    protected override async Task<bool> ValidateEntityAsync()
    {
        // Trimming before the uniqueness check makes " AG1" and "AG1" count as the same code; a
        // null becomes empty.
        Entity.Code = Entity.Code?.Trim() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        await using var context = await DbFactory.CreateDbContextAsync();
        // The group's own row is left out, so saving an unchanged code does not clash with itself.
        if (await context.AccountGroups.AnyAsync(g => g.Code == Entity.Code && g.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another group.");
            return false;
        }

        if (Entity.ParentGroupId is { } parentId)
        {
            var parent = groups.FirstOrDefault(g => g.Id == parentId);
            // A parent missing from the loaded list is rejected with the same message.
            if (parent is null || (IsEditing && (parentId == Entity.Id || IsDescendantOf(parent, Entity.Id))))
            {
                ShowError("A group cannot sit inside itself or one of its own sub-groups.");
                return false;
            }
            // A sub-group takes its parent's account type.
            Entity.AccountType = parent.AccountType;
        }

        // Runs after the parent's type was copied in, so moving a group under a parent of another
        // type counts as a type change here.
        if (IsEditing && Original is not null)
        {
            if (Original.IsSystem
                && (Entity.AccountType != Original.AccountType
                    || Entity.ParentGroupId != Original.ParentGroupId
                    || !Entity.IsActive))
            {
                ShowError("This group came with the books - only its name and code can be changed.");
                return false;
            }

            // A type change under an occupied group would silently change its accounts and sub-groups.
            if (Entity.AccountType != Original.AccountType
                && (await context.AccountHeads.AnyAsync(h => h.AccountGroupId == Entity.Id)
                    || await context.AccountGroups.AnyAsync(g => g.ParentGroupId == Entity.Id)))
            {
                ShowError("This group has accounts or sub-groups, so its type cannot change - move them out first.");
                return false;
            }
        }

        return true;
    }

    protected override IQueryable<AccountGroup> ApplySearch(IQueryable<AccountGroup> query, string text)
    {
        // The parent-name test matches no text for main groups, whose parent is null.
        string pattern = LikePattern(text);
        return query.Where(g => EF.Functions.Like(g.SerialNumber, pattern)
            || EF.Functions.Like(g.Code, pattern)
            || EF.Functions.Like(g.Name, pattern)
            || EF.Functions.Like(g.Parent!.Name, pattern));
    }

    /// <summary>
    /// Parent is loaded for the parent-name search and the Inside export column. Id breaks ties
    /// between rows created at the same time.
    /// </summary>
    protected override IQueryable<AccountGroup> Query(AccountingDbContext context) =>
        context.AccountGroups
            .Include(g => g.Parent)
            .OrderByDescending(g => g.CreatedUtc).ThenByDescending(g => g.Id);

    /// <summary>
    /// Copies scalar fields only; the Parent navigation is not carried over.
    /// </summary>
    protected override AccountGroup Clone(AccountGroup source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        Code = source.Code,
        Name = source.Name,
        ParentGroupId = source.ParentGroupId,
        AccountType = source.AccountType,
        IsSystem = source.IsSystem,
        IsActive = source.IsActive,
        LegacyId = source.LegacyId
    };

    /// <summary>
    /// Covers only the fields the user can edit, so serial and audit values never count as a
    /// change.
    /// </summary>
    protected override string Fingerprint(AccountGroup e) =>
        string.Join('|', e.Code, e.Name, e.ParentGroupId, e.AccountType, e.IsActive);

    /// <summary>
    /// Inside is blank for main groups.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Group No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Inside", e => e.Parent?.Name),
        Col("Type", e => Accounting.Models.AccountTypes.Label(e.AccountType)),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
