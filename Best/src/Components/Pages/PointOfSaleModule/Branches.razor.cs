/*
 * Backs the branch entry page on a generic point-of-sale entry base. When a branch loads, a
 * background query records whether sale bills already carry the serial prefix built from this
 * branch. Before a save, the page normalises the code, name, GSTIN and state code. It then rejects
 * a state code that disagrees with the GSTIN, or a code already held by another branch. The
 * search, clone, fingerprint and export members give the base class its branch-specific queries
 * and columns.
 */
namespace Best.Components.Pages.PointOfSaleModule;

using Best.Core.Components.Entry;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Components;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

/// <summary>The branches.</summary>
[Authorize(Policy = "PageAccess")]
public partial class Branches : PosEntryPage<PosBranch>
{
    /// <inheritdoc />
    protected override string SequenceKey => "PosBranch";

    /// <inheritdoc />
    protected override string SerialPrefix => "BH";

    /// <inheritdoc />
    protected override string EntityLabel => "branch";

    /// <inheritdoc />
    protected override string DisplayName(PosBranch entity) => entity.Name;

    /// <summary>
    /// Pairs each validated property with the selector of its input box on the page.
    /// </summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        ("Code", "#branchCodeInput"),
        ("Name", "#branchNameInput"),
        ("Gstin", "#branchGstinInput"),
        ("StateCode", "#branchStateCodeInput")
    ];

    /// <summary>
    /// Set by CheckCodeUsedAsync, which stays false for a branch not yet saved.
    /// </summary>
    private bool codeUsed; // sale bills are already numbered with this branch's code

    /// <inheritdoc />
    protected override void OnEntityLoaded()
        => _ = InvokeAsync(CheckCodeUsedAsync);

    /// <summary>
    /// Runs through InvokeAsync without being awaited, so the flag can arrive after the first
    /// render of a loaded branch.
    /// </summary>
    private async Task CheckCodeUsedAsync()
    {
        // A new branch (Id 0) cannot have sale bills yet, so no query is made.
        if (Entity.Id == 0) { codeUsed = false; return; }

        await using var context = await DbFactory.CreateDbContextAsync();
        // Builds the prefix that this branch's sale bill serials start with.
        var prefix = PosBranches.Series(Entity, "SaleBill", "SB").Prefix;
        codeUsed = await context.SaleBills.AnyAsync(b => b.SerialNumber.StartsWith(prefix));
        // Needed because the result lands after rendering; without it the page keeps showing the
        // old flag.
        StateHasChanged();
    }

    // GSTIN -> State code: while the State code is empty, lift it from the GSTIN
    private void GstinChanged()
    {
        Entity.Gstin = PosBranches.Clean(Entity.Gstin);
        // Fills the state code only while it is blank, so a state code the user typed is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(Entity.StateCode))
        {
            var fromGstin = PosBranches.StateOfGstin(Entity.Gstin);
            if (fromGstin is not null) Entity.StateCode = fromGstin;
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A null code becomes empty, and " bh1 " becomes "BH1", so the duplicate check compares
        // one consistent form.
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        // Reuses the GSTIN handler to clean the GSTIN and fill a blank state code.
        GstinChanged();
        // A whitespace-only state code is stored as null.
        Entity.StateCode = string.IsNullOrWhiteSpace(Entity.StateCode) ? null : Entity.StateCode.Trim();

        var expected = PosBranches.StateOfGstin(Entity.Gstin);
        // The save is blocked only when both states are known and they differ.
        if (expected is not null && Entity.StateCode is not null && Entity.StateCode != expected)
        {
            ShowError($"The GSTIN is of state {expected}, but the State code says {Entity.StateCode} - correct one of them.");
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // An empty code skips the query, and excluding the branch's own Id lets an unchanged code
        // save again.
        var taken = Entity.Code.Length > 0 && await context.Branches
            .AnyAsync(b => b.Code == Entity.Code && b.Id != Entity.Id);

        if (taken)
        {
            ShowError("The code " + Entity.Code + " is already used by another branch.");
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    protected override IQueryable<PosBranch> ApplySearch(IQueryable<PosBranch> query, string text)
    {
        // Nullable GSTIN and City are tested for null before matching, and a hit in any of the
        // five fields is enough.
        var pattern = LikePattern(text);
        return query.Where(b =>
            EF.Functions.Like(b.SerialNumber, pattern) ||
            EF.Functions.Like(b.Code, pattern) ||
            EF.Functions.Like(b.Name, pattern) ||
            (b.Gstin != null && EF.Functions.Like(b.Gstin, pattern)) ||
            (b.City != null && EF.Functions.Like(b.City, pattern)));
    }

    /// <inheritdoc />
    protected override IQueryable<PosBranch> Query(PointOfSaleDbContext context)
        => context.Branches.OrderBy(b => b.Code);

    /// <inheritdoc />
    protected override PosBranch Clone(PosBranch s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Code = s.Code,
        Name = s.Name,
        AddressLine1 = s.AddressLine1,
        AddressLine2 = s.AddressLine2,
        City = s.City,
        Phone = s.Phone,
        Email = s.Email,
        Gstin = s.Gstin,
        StateName = s.StateName,
        StateCode = s.StateCode,
        IsActive = s.IsActive
    };

    /// <inheritdoc />
    protected override string Fingerprint(PosBranch e) => string.Join("|",
        e.Code, e.Name, e.AddressLine1, e.AddressLine2, e.City, e.Phone, e.Email, e.Gstin, e.StateName, e.StateCode,
        e.IsActive);

    /// <inheritdoc />
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Branch No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("GSTIN", e => e.Gstin),
        Col("State", e => e.StateName),
        Col("State code", e => e.StateCode),
        Col("Address", e => e.AddressLine1),
        Col("Address 2", e => e.AddressLine2),
        Col("City", e => e.City),
        Col("Phone", e => e.Phone),
        Col("Email", e => e.Email),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
