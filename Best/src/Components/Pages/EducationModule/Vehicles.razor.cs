/*
 * Backs the vehicle entry page by filling in the hooks of the generic EduEntryPage base for
 * Vehicle records. It loads the transport routes for the picker once. Before saving, it normalises
 * the registration number and rejects duplicates. It also defines search, the route-including list
 * query, copying, change fingerprinting and export columns.
 */
using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

public partial class Vehicles : EduEntryPage<Vehicle>
{
    /// <summary>
    /// Pairs each validated Vehicle property with the CSS selector of its input; for example,
    /// Capacity maps to #vehicleSeatsInput.
    /// </summary>
    private static readonly (string Name, string Selector)[] ValidatedFields =
    {
        (nameof(Vehicle.RegistrationNumber), "#vehicleRegistrationInput"),
        (nameof(Vehicle.Capacity), "#vehicleSeatsInput"),
        (nameof(Vehicle.DriverPhone), "#vehicleDriverPhoneInput")
    };

    // Route picker source, loaded once with the page.
    List<TransportRoute> routes = [];

    // Retired routes are dropped from the picker - unless the vehicle being edited already uses that route.
    private IEnumerable<TransportRoute> RouteChoices =>
        routes.Where(r => r.IsActive || r.Id == Entity.RouteId);

    protected override string SequenceKey => "EduVehicle";
    protected override string SerialPrefix => "VH";
    protected override string EntityLabel => "vehicle";
    protected override string DisplayName(Vehicle entity) => entity.RegistrationNumber;

    // One query up front supplies the picker.
    protected override async Task OnLoadedAsync(EducationDbContext context) =>
        routes = await context.Routes.AsNoTracking().OrderBy(r => r.Code).ToListAsync();

    // ===== Vehicle-specific validation + save =====

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Trims and upper-cases the registration, so " ab12cd " is stored as "AB12CD". Null
        // becomes empty so the length check below cannot throw.
        Entity.RegistrationNumber = Entity.RegistrationNumber?.Trim().ToUpperInvariant() ?? string.Empty;

        // Opens a short-lived context of its own for the uniqueness lookup.
        await using var context = await DbFactory.CreateDbContextAsync();

        // A blank registration skips the check. Excluding the vehicle's own Id lets an unchanged
        // record be re-saved without matching itself.
        if (Entity.RegistrationNumber.Length > 0
            && await context.Vehicles.AnyAsync(v =>
                v.RegistrationNumber == Entity.RegistrationNumber && v.Id != Entity.Id))
        {
            ShowError($"The registration number {Entity.RegistrationNumber} is already on another vehicle.");
            return false;
        }

        return true;
    }

    // Only the route id is saved; the loaded navigation would otherwise be tracked too.
    protected override void PrepareForSave(Vehicle entity)
    {
        base.PrepareForSave(entity);
        entity.Route = null;
    }

    // ===== Page plumbing =====

    protected override IQueryable<Vehicle> ApplySearch(IQueryable<Vehicle> query, string text)
    {
        // Applies one LIKE pattern across five columns, including the route name reached through
        // the navigation.
        var pattern = LikePattern(text);
        return query.Where(v =>
            EF.Functions.Like(v.SerialNumber, pattern) ||
            EF.Functions.Like(v.RegistrationNumber, pattern) ||
            EF.Functions.Like(v.Model, pattern) ||
            EF.Functions.Like(v.DriverName, pattern) ||
            EF.Functions.Like(v.Route.Name, pattern));
    }

    /// <summary>
    /// Includes Route so the route name is loaded for the export column. Rows are sorted by
    /// registration.
    /// </summary>
    protected override IQueryable<Vehicle> Query(EducationDbContext context) =>
        context.Vehicles
            .Include(v => v.Route)
            .OrderBy(v => v.RegistrationNumber);

    /// <summary>
    /// Copies scalar and audit fields but not the Route navigation, which is matched only by
    /// RouteId.
    /// </summary>
    protected override Vehicle Clone(Vehicle s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        RegistrationNumber = s.RegistrationNumber,
        Model = s.Model,
        Capacity = s.Capacity,
        DriverName = s.DriverName,
        DriverPhone = s.DriverPhone,
        RouteId = s.RouteId,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Joins only the editable fields with "|". Two vehicles that differ only in serial or audit
    /// fields give the same string.
    /// </summary>
    protected override string Fingerprint(Vehicle e) =>
        string.Join("|", [e.RegistrationNumber, e.Model, e.Capacity, e.DriverName, e.DriverPhone, e.RouteId, e.IsActive]);

    /// <summary>
    /// Route?.Name leaves the cell empty when a vehicle has no loaded route.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Vehicle No", e => e.SerialNumber),
        Col("Registration", e => e.RegistrationNumber),
        Col("Model", e => e.Model),
        Col("Seats", e => e.Capacity),
        Col("Driver", e => e.DriverName),
        Col("Driver phone", e => e.DriverPhone),
        Col("Route", e => e.Route?.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
