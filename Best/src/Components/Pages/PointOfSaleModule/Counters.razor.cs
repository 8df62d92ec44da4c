/*
 * Edit page for point-of-sale counters, supplying the counter-specific overrides of the
 * PosEntryPage base. On load it reads every stock location, so a new counter gets a default shop
 * and the picker can list the choices. Before saving, code and name are normalised, the code is
 * checked for uniqueness, and switching a counter off is refused while a shift is open on it. It
 * also supplies search, the list query, copying, change detection and export columns.
 */
using Best.Core.Entry;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using system_Threading_Tasks = System.Threading.Tasks;

namespace Best.Components.Pages.PointOfSaleModule;

public partial class Counters : PosEntryPage<PosCounter>
{
    // The shops a counter can be assigned to - the active ones, plus the one it is already in.
    private IEnumerable<StockLocation> LocationChoices =>
        locations.Where(l => l.IsActive || l.Id == Entity.LocationId);

    /// <summary>
    /// Filled by OnLoadedAsync in code order; until then it is empty, so CreateNew yields
    /// LocationId 0.
    /// </summary>
    private List<StockLocation> locations = [];

    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        ("Code", "#counterCodeInput"),
        ("Name", "#counterNameInput"),
        ("LocationId", "#counterLocationInput")
    ];

    protected override string SequenceKey => "PosCounter";
    protected override string SerialPrefix => "CN";
    protected override string EntityLabel => "counter";

    protected override string DisplayName(PosCounter entity) => entity.Name;

    /// <summary>
    /// Picks a location that is both default and active, else the first active one in code order,
    /// else 0 when none is active or nothing is loaded yet.
    /// </summary>
    protected override PosCounter CreateNew() => new()
    {
        LocationId = (locations.FirstOrDefault(l => l.IsDefault && l.IsActive)
                     ?? locations.FirstOrDefault(l => l.IsActive))?.Id ?? 0
    };

    protected override async system_Threading_Tasks.Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        // Read without tracking, since the list is only used for choices and defaults on this
        // page.
        locations = await context.StockLocations.AsNoTracking().OrderBy(l => l.Code).ToListAsync();

        // a brand-new counter shows its default location before it is saved
        if (Entity.Id == 0 && Entity.LocationId == 0)
            Entity.LocationId = CreateNew().LocationId;
    }

    protected override async system_Threading_Tasks.Task<bool> ValidateBeforeSaveAsync()
    {
        // Normalising before the duplicate query makes " cn1 " and "CN1" the same code, stored as
        // "CN1".
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        await using var context = await DbFactory.CreateDbContextAsync();

        // An empty code skips the check; excluding the counter's own Id lets it be re-saved with
        // its own code, and a new counter has Id 0, so every existing row is compared.
        if (Entity.Code.Length > 0 && await context.Counters
                .AnyAsync(c => c.Code == Entity.Code && c.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another counter.");
            return false;
        }

        // a counter with a shift open on it is still in use - switching it off needs the shift settled first
        if (!Entity.IsActive && Entity.Id != 0)
        {
            var open = await context.CounterShifts.AsNoTracking()
                .FirstOrDefaultAsync(s => s.CounterId == Entity.Id && s.Status == ShiftStatus.Open);

            if (open is not null)
            {
                ShowError($"{open.Cashier}'s shift {open.SerialNumber} is open on this counter - " +
                          "hand it over before switching the counter off.");
                return false;
            }
        }

        return true;
    }

    // only the id is saved - the Location object is just for display
    protected override void PrepareForSave(PosCounter entity)
    {
        base.PrepareForSave(entity);
        entity.Location = null;
    }

    protected override IQueryable<PosCounter> ApplySearch(IQueryable<PosCounter> query, string text)
    {
        var pattern = LikePattern(text);
        // A row matches when the pattern fits its serial number, code or name.
        return query.Where(c => EF.Functions.Like(c.SerialNumber, pattern)
                             || EF.Functions.Like(c.Code, pattern)
                             || EF.Functions.Like(c.Name, pattern));
    }

    /// <summary>
    /// Location is included so the grid and the Location export column can show the shop's name.
    /// </summary>
    protected override IQueryable<PosCounter> Query(PointOfSaleDbContext context) =>
        context.Counters.Include(c => c.Location).OrderBy(c => c.Code);

    protected override PosCounter Clone(PosCounter s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Code = s.Code,
        Name = s.Name,
        LocationId = s.LocationId,
        Location = s.Location,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Built from the editable fields only, so audit fields and the Location object do not count as
    /// changes; for example "CN1|Front|3|True".
    /// </summary>
    protected override string Fingerprint(PosCounter e) =>
        string.Join("|", e.Code, e.Name, e.LocationId, e.IsActive);

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Counter No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Location", e => e.Location?.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
