using Microsoft.EntityFrameworkCore;

namespace Best.EducationStaff;

/// <summary>
/// Cross-module bridge between the Education module (manages students,
/// substitute teachers, sessions) and the HumanResource module (the
/// canonical Employee / Department tables). 
/// </summary>
public class EduStaffLink
{
    private readonly IDbContextFactory<HumanResource.Data.HumanResourceDbContext> _hrFactory;
    private readonly IDbContextFactory<Education.Data.EducationDbContext> _eduFactory;

    public EduStaffLink(IDbContextFactory<HumanResource.Data.HumanResourceDbContext> hrFactory, IDbContextFactory<Education.Data.EducationDbContext> eduFactory)
    {
        _hrFactory = hrFactory;
        _eduFactory = eduFactory;
    }

    /// <summary>
    /// Returns every Employee in the HumanResource module, projected to the
    /// minimum shape Education needs and ordered by name. An employee counts
    /// as effective when active and not relieved.
    /// </summary>
    public async Task<List<EduEmployee>> EmployeesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _hrFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.Employees.AsNoTracking()
            .Select(e => new
            {
                e.Id,
                e.SerialNumber,
                e.Name,
                Department = e.Department!.Name,
                e.IsActive,
                e.RelievedDate,
            })
            .ToListAsync(cancellationToken);
        // Sorting happens in memory after the query, so the order follows .NET string comparison
        // rather than the database collation. An employee with IsActive true but any RelievedDate
        // is reported as not effective.
        return rows.OrderBy(e => e.Name).Select(e => new EduEmployee(e.Id, e.SerialNumber, e.Name, e.Department, e.IsActive && !e.RelievedDate.HasValue)).ToList();
    }

    /// <summary>
    /// Looks up the teacher row and, when it is not yet linked to an Employee,
    /// creates a fresh Employee mirroring the teacher (Name / Phone / Email /
    /// Designation) under the teacher's department or the default
    /// <c>EDU</c> Department, and links the two via FK. Returns the new
    /// employee serial number the UI can display, or null when the teacher
    /// does not exist or is already linked.
    /// </summary>
    public async Task<string?> EnsureEmployeeAsync(int teacherId, string user, DateTime today, CancellationToken cancellationToken = default)
    {
        await using var eduDb = await _eduFactory.CreateDbContextAsync(cancellationToken);
        var teacher = await eduDb.Teachers.Include(t => t.Department).FirstOrDefaultAsync(t => t.Id == teacherId, cancellationToken);
        if (teacher is null)
            return null;
        // A teacher already linked is left untouched, so repeated calls create no second employee.
        if (teacher.EmployeeId is not null)
            return null;
        // Need an Employee. The HR module owns that table — create one.
        await using var hrDb = await _hrFactory.CreateDbContextAsync(cancellationToken);
        // Code is trimmed and upper-cased before lookup, so " edu" and "EDU" resolve to the same
        // department.
        var code = (teacher.Department?.Code ?? DefaultDepartmentCode).Trim().ToUpperInvariant();
        var name = teacher.Department?.Name ?? DefaultDepartmentName;
        // Default Department for the EDU bucket — find or create.
        var department = await hrDb.Departments.FirstOrDefaultAsync(d => d.Code == code || d.Name == name, cancellationToken);
        if (department is null)
        {
            department = new()
            {
                Code = code.Length > 20 ? code[..20] : code,
                Name = name, 
                CreatedUtc = DateTime.UtcNow, 
                CreatedBy = user
            };
            department.SerialNumber = await Best.Core.Entry.SerialNumbers.NextAsync(hrDb, nameof(HumanResource.Models.Department), "D");
            hrDb.Departments.Add(department);
            // Saving here gives the department its Id before the employee references it.
            await hrDb.SaveChangesAsync(cancellationToken);
        }
        var employee = new HumanResource.Models.Employee
        {
            Name = teacher.Name, 
            Phone = teacher.Phone, 
            Email = teacher.Email, 
            Designation = teacher.Designation,
            DepartmentId = department.Id, 
            EmploymentType = HumanResource.Models.EmploymentType.LaborContract,
            PayPeriod = HumanResource.Models.PayPeriod.Monthly, 
            PayRate = 0m,
            JoinedDate = today.Date, 
            IsActive = teacher.IsActive, 
            CreatedUtc = DateTime.UtcNow, 
            CreatedBy = user,
        };
        employee.SerialNumber = await Best.Core.Entry.SerialNumbers.NextAsync(hrDb, nameof(HumanResource.Models.Employee), "E");
        hrDb.Employees.Add(employee);
        await hrDb.SaveChangesAsync(cancellationToken);
        teacher.EmployeeId = employee.Id;
        // The teacher is saved only after the HR save has assigned employee.Id. The two contexts
        // are separate units of work, so if this save fails the new Employee stays in HR without a
        // link.
        await eduDb.SaveChangesAsync(cancellationToken);
        return employee.SerialNumber;
    }

    /// <summary>Default items for the bridge: groups teachers under a dedicated
    /// "Education" department when adding fresh rows. Defined here so the page
    /// doesn't repeat the magic string.</summary>
    public const string DefaultDepartmentName = "Education";
    public const string DefaultDepartmentCode = "EDU";
}
