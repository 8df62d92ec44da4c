/*
 * Defines the kitchen entry page by filling in the hooks of the generic EduEntryPage for Kitchen
 * records. The page is switched on only by the hostel and mess settings together. It loads the
 * hostel list once, normalizes the code and name and checks the code is unique before saving, and
 * matches search text against five text columns. It also lists kitchens by code and supplies the
 * copy, change-fingerprint and export definitions.
 */
using System.Linq.Expressions;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

[Authorize(Policy = "PageAccess")]
public partial class Kitchens : EduEntryPage<Kitchen>
{
    /// <summary>
    /// Both flags must be true; turning off either hostels or mess makes this predicate false.
    /// </summary>
    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.HostelsEnabled && s.MessEnabled;

    protected override string SequenceKey => "EduKitchen";
    protected override string SerialPrefix => "KD";
    protected override string EntityLabel => "kitchen";
    protected override string DisplayName(Kitchen entity) => entity.Name;

    private List<Hostel> hostels = new();

    /// <summary>
    /// Hostels are read without change tracking and sorted by code, giving a read-only list for the
    /// form.
    /// </summary>
    protected override async Task OnLoadedAsync(EducationDbContext context)
        => hostels = await context.Hostels.AsNoTracking().OrderBy(h => h.Code).ToListAsync();

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Normalizing before the duplicate query makes " kd1 " and "KD1" both become "KD1", so
        // they collide as intended; a null code becomes empty.
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        await using var context = await DbFactory.CreateDbContextAsync();
        // An empty code skips the check, so several kitchens may share a blank code; excluding the
        // entity's own Id lets an edited kitchen keep its code.
        if (Entity.Code.Length > 0 &&
            await context.Kitchens.AnyAsync(k => k.Code == Entity.Code && k.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another kitchen.");
            return false;
        }
        return true;
    }

    protected override IQueryable<Kitchen> ApplySearch(IQueryable<Kitchen> query, string text)
    {
        var pattern = LikePattern(text);
        // The same pattern is applied to every column, and a match in any one of them keeps the
        // row.
        return query.Where(k =>
            EF.Functions.Like(k.SerialNumber, pattern) ||
            EF.Functions.Like(k.Code, pattern) ||
            EF.Functions.Like(k.Name, pattern) ||
            EF.Functions.Like(k.DiningHall, pattern) ||
            EF.Functions.Like(k.InCharge, pattern));
    }

    protected override IQueryable<Kitchen> Query(EducationDbContext context)
        => context.Kitchens.OrderBy(k => k.Code);

    /// <summary>
    /// This is a field-by-field copy, so any new Kitchen property must also be added here or it is
    /// lost in the copy.
    /// </summary>
    protected override Kitchen Clone(Kitchen s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Code = s.Code, Name = s.Name, IsCommon = s.IsCommon, DiningHall = s.DiningHall,
        DiningSeats = s.DiningSeats, FoodType = s.FoodType, InCharge = s.InCharge,
        Phone = s.Phone, MonthlyMessFee = s.MonthlyMessFee, IsActive = s.IsActive
    };

    /// <summary>
    /// Only editable fields are joined; Id, serial and audit fields are left out, so two kitchens
    /// with the same edits give equal strings.
    /// </summary>
    protected override string Fingerprint(Kitchen e)
        => string.Join("|", e.Code, e.Name, e.IsCommon, e.DiningHall, e.DiningSeats,
            e.FoodType, e.InCharge, e.Phone, e.MonthlyMessFee, e.IsActive);

    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        ("Code", "#kitchenCodeInput"),
        ("Name", "#kitchenNameInput"),
    ];

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Kitchen No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Common", e => e.IsCommon),
        Col("Dining hall", e => e.DiningHall),
        Col("Seats", e => e.DiningSeats),
        Col("Food", e => e.FoodType),
        Col("Mess fee", e => e.MonthlyMessFee),
        Col("In charge", e => e.InCharge),
        Col("Phone", e => e.Phone),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
