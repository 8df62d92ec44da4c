/*
 * Builds id-and-label option lists (PickItem) with read-only, untracked EF Core queries over
 * HumanResourceDbContext. Each method filters rows, sorts them and formats the label inside the
 * projection, so the database does the work. All methods are static and keep no state: callers
 * pass a context and await the task that is returned.
 */
using HumanResource.Data;
using HumanResource.Models;

using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services.Development;

public static class DevelopmentPicks
{
    /// <summary>
    /// Returns only the active lookups of the given kind. A lookup with an empty Code shows just
    /// its Name, otherwise "Name (Code)", so Name "Mentoring" with Code "MN" becomes "Mentoring
    /// (MN)".
    /// </summary>
    public static Task<List<PickItem>> LookupsAsync(HumanResourceDbContext context, DevelopmentLookupKind kind)
        => context.DevelopmentLookups.AsNoTracking()
            .Where(l => l.Kind == kind && l.IsActive)
            .OrderBy(l => l.Name)
            .Select(l => new PickItem(l.Id, l.Code == string.Empty ? l.Name : l.Name + " (" + l.Code + ")"))
            .ToListAsync();

    // Employees, optionally only those holding a given role (e.g. supervisors).
    public static Task<List<PickItem>> PeopleAsync(HumanResourceDbContext context, System.Linq.Expressions.Expression<Func<DevelopmentRole, bool>>? role = null)
    {
        IQueryable<Employee> query = context.Employees.AsNoTracking().Where(e => e.IsActive);
        if (role is not null)
        {
            // The caller's predicate runs only against active role rows and yields employee ids.
            var withRole = context.DevelopmentRoles.Where(r => r.IsActive).Where(role).Select(r => r.EmployeeId);
            // Because this is a Contains check rather than a join, an employee with several
            // matching roles still appears only once.
            query = query.Where(e => withRole.Contains(e.Id));
        }
        return query.OrderBy(e => e.Name).Select(e => new PickItem(e.Id, e.SerialNumber + " - " + e.Name)).ToListAsync();
    }

    public static Task<List<PickItem>> DepartmentsAsync(HumanResourceDbContext context)
        => context.Departments.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name)
            .Select(d => new PickItem(d.Id, d.Code + " - " + d.Name)).ToListAsync();

    public static Task<List<PickItem>> PositionsAsync(HumanResourceDbContext context)
        => context.Positions.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.PositionNo)
            .Select(p => new PickItem(p.Id, p.PositionNo + " - " + p.Title)).ToListAsync();

    public static Task<List<PickItem>> MilestonesAsync(HumanResourceDbContext context)
        => context.Milestones.AsNoTracking().Where(m => m.IsActive).OrderBy(m => m.Code)
            .Select(m => new PickItem(m.Id, m.Code + " - " + m.Name)).ToListAsync();

    // Trainees, plans and reports are scoped to what the caller can see (`null` = no restriction).

    public static Task<List<PickItem>> TraineesAsync(HumanResourceDbContext context, HashSet<int>? visible)
    {
        // The set is copied to a list for the Contains filter. A null set leaves ids null, and the
        // ids == null branch then turns the filter off.
        var ids = visible is null ? null : visible.ToList();
        return context.Trainees.AsNoTracking()
            .Where(t => t.IsActive && (ids == null || ids.Contains(t.Id)))
            .OrderBy(t => t.Employee.Name)
            .Select(t => new PickItem(t.Id, t.Employee.Name + " (" + t.Employee.SerialNumber + ")"))
            .ToListAsync();
    }

    public static Task<List<PickItem>> PlansAsync(HumanResourceDbContext context, HashSet<int>? visible, bool openOnly = true)
    {
        var ids = visible is null ? null : visible.ToList();
        return context.DevelopmentPlans.AsNoTracking()
            .Where(p => (!openOnly || p.IsActive) && (ids == null || ids.Contains(p.TraineeId)))
            .OrderBy(p => p.Trainee.Employee.Name).ThenByDescending(p => p.Id)
            .Select(p => new PickItem(p.Id, p.SerialNumber + " - " + p.Trainee.Employee.Name))
            .ToListAsync();
    }

    public static Task<List<PickItem>> ReportsAsync(HumanResourceDbContext context, HashSet<int>? visible, int? traineeId = null)
    {
        var ids = visible is null ? null : visible.ToList();
        return context.ProgressReports.AsNoTracking()
            .Where(r => (ids == null || ids.Contains(r.TraineeId)) && (traineeId == null || r.TraineeId == traineeId))
            .OrderByDescending(r => r.Id)
            .Select(r => new PickItem(r.Id, r.SerialNumber + " - " + r.Trainee.Employee.Name + " - report " + r.ReportNo))
            .ToListAsync();
    }

    /// <summary>
    /// Meetings have no active or visibility filter. A meeting without a MeetingDate shows only its
    /// serial number.
    /// </summary>
    public static Task<List<PickItem>> MeetingsAsync(HumanResourceDbContext context)
        => context.CommitteeMeetings.AsNoTracking()
            .OrderByDescending(m => m.MeetingDate).ThenByDescending(m => m.Id)
            .Select(m => new PickItem(m.Id, m.SerialNumber + (m.MeetingDate == null ? string.Empty : " - " + m.MeetingDate.Value.ToString("dd-MMM-yyyy"))))
            .ToListAsync();
}
