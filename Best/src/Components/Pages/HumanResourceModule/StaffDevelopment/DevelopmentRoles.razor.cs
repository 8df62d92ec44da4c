using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Development Roles - the development roles an employee plays. One row per employee, with a role
/// tick box for each of the eight, any mix of which an employee can hold. The grid's Roles column
/// names the ticked roles. The list shows the newest records first.
/// </summary>
[Authorize(Policy = "PageAccess")]
public partial class DevelopmentRoles : DevelopmentEntryPage<DevelopmentRole>
{
    /// <summary>
    /// Lists the employee field so the entry screen can link its validation message to the
    /// #roleEmployeeInput box; the selector must match the InputId in the markup.
    /// </summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        ("EmployeeId", "#roleEmployeeInput")
    ];

    private List<PickItem> employees = [];
    /// <summary>
    /// Ids of employees who already have a record, loaded untracked once per page load; a record
    /// saved by someone else afterwards is not in this set, so the duplicate check before save
    /// still runs.
    /// </summary>
    private HashSet<int> withRoles = [];

    /// <summary>Employees without a record yet, plus the one on the record being edited.</summary>
    private IEnumerable<PickItem> EmployeeChoices =>
        employees.Where(e => !withRoles.Contains(e.Id) || e.Id == Entity.EmployeeId);

    protected override string SequenceKey => "DevRole";
    protected override string SerialPrefix => "DR";
    protected override string EntityLabel => "development role";
    /// <summary>
    /// Falls back to the record number when the employee is not in the loaded pick list.
    /// </summary>
    protected override string DisplayName(DevelopmentRole entity) =>
        employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Display ?? entity.SerialNumber;

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        employees = await DevelopmentPicks.PeopleAsync(context);
        // Reads only the employee ids, not whole rows, to build the set behind the employee
        // choices.
        withRoles = (await context.DevelopmentRoles.AsNoTracking().Select(r => r.EmployeeId).ToListAsync()).ToHashSet();
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Tick any of the roles and this saves; tick none and this record describes nobody.
        if (!Entity.IsSupervisor && !Entity.IsCoach && !Entity.IsLdOfficer && !Entity.IsHrDevelopment
            && !Entity.IsHrAdmin && !Entity.IsGroupManager && !Entity.IsFocalPoint && !Entity.IsCommitteeMember)
        {
            ShowError("Tick at least one role this employee plays.");
            return false;
        }

        // One row per employee.
        await using var context = await DbFactory.CreateDbContextAsync();
        // Excludes the record's own Id so re-saving an existing row does not count it as a
        // duplicate.
        if (await context.DevelopmentRoles.AnyAsync(r => r.EmployeeId == Entity.EmployeeId && r.Id != Entity.Id))
        {
            ShowError("This employee already has a row - open it and tick the role there.");
            return false;
        }

        return true;
    }

    /// <summary>Record number, the employee (id, name), anywhere.</summary>
    protected override IQueryable<DevelopmentRole> ApplySearch(IQueryable<DevelopmentRole> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(r =>
            EF.Functions.Like(r.SerialNumber, pattern) ||
            EF.Functions.Like(r.Employee.Name, pattern) ||
            EF.Functions.Like(r.Employee.SerialNumber, pattern));
    }

    /// <summary>
    /// CreatedUtc can tie between rows, so Id descending keeps the order stable across pages and
    /// refreshes.
    /// </summary>
    protected override IQueryable<DevelopmentRole> Query(HumanResourceDbContext context) => context.DevelopmentRoles
        .Include(r => r.Employee)
        .OrderByDescending(r => r.CreatedUtc)
        .ThenByDescending(r => r.Id);

    /// <summary>
    /// Copies every stored field except Employee, so any new column on the record must be added
    /// here and to Fingerprint.
    /// </summary>
    protected override DevelopmentRole Clone(DevelopmentRole r) => new()
    {
        Id = r.Id, SerialNumber = r.SerialNumber, CreatedUtc = r.CreatedUtc, CreatedBy = r.CreatedBy,
        UpdatedUtc = r.UpdatedUtc, UpdatedBy = r.UpdatedBy,
        EmployeeId = r.EmployeeId, IsSupervisor = r.IsSupervisor, IsCoach = r.IsCoach,
        IsLdOfficer = r.IsLdOfficer, IsHrDevelopment = r.IsHrDevelopment, IsHrAdmin = r.IsHrAdmin,
        IsGroupManager = r.IsGroupManager, IsFocalPoint = r.IsFocalPoint,
        IsCommitteeMember = r.IsCommitteeMember, IsActive = r.IsActive
    };

    /// <summary>
    /// Joins the editable fields with "|"; the serial number and audit fields are left out, so
    /// changing only those does not count as an edit.
    /// </summary>
    protected override string Fingerprint(DevelopmentRole e) => string.Join("|",
        e.EmployeeId, e.IsSupervisor, e.IsCoach, e.IsLdOfficer, e.IsHrDevelopment,
        e.IsHrAdmin, e.IsGroupManager, e.IsFocalPoint, e.IsCommitteeMember, e.IsActive);

    /// <summary>Export the grid with the combined Roles column, not the stored columns behind it.</summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Record No", e => e.SerialNumber),
        Col("Employee", e => e.Employee?.SerialNumber),
        Col("Name", e => e.Employee?.Name),
        Col("Roles", e => e.Roles),
        Col("Active", e => e.IsActive)
    ];
}
