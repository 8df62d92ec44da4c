/*
 * Gives each test a database of its own, with the Human Resource services wired as the server
 * wires them. A static constructor sets BEST_SQLITE_FOLDER to a temporary folder once, before any
 * instance is made. Each instance names a new database by GUID and registers a context factory
 * under the hr module schema, and InitializeAsync migrates it. Helpers open a fresh context per
 * call to number and store records, so callers read results back through new contexts.
 */
using Best.Core.Data;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using HumanResource.Services.Development;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace HumanResource.Tests;

/// <summary>
/// A Human Resource database of the test's own on the SQL Server stand-in, migrated, with the
/// module's services registered as the server registers them (one database, the "hr" schema).
/// </summary>
public sealed class HrDatabase : IAsyncLifetime
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("hr-tests-").FullName;

    static HrDatabase() => Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", Folder);

    public string Connection { get; } = $"Server=.;Database=hr{Guid.NewGuid():N};Trusted_Connection=True";

    public ServiceProvider Services { get; }

    public HrDatabase()
    {
        var services = new ServiceCollection();
        // Every context from this factory uses the hr schema on this instance's own database.
        services.AddDbContextFactory<HumanResourceDbContext>(o => o.UseSqlServer(Connection).UseModuleSchema("hr"));
        services.AddSingleton(new EmployeeDocumentStore(Path.Combine(Folder, "documents")));
        services.AddSingleton(TimeProvider.System);
        services.AddScoped<EmployeeDocumentService>();
        services.AddScoped<IdCardService>();
        services.AddScoped<PayrollService>();
        services.AddScoped<HrSettingsService>();
        services.AddScoped<TraineeScope>();
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Returns a new context on each call; the caller owns it and disposes it.
    /// </summary>
    public HumanResourceDbContext Context() => Get<IDbContextFactory<HumanResourceDbContext>>().CreateDbContext();

    public async Task InitializeAsync()
    {
        await using var context = Context();
        await context.Database.MigrateAsync();
    }

    public async Task DisposeAsync() => await Services.DisposeAsync();

    /// <summary>Numbers and stores a record as the entry pages do.</summary>
    public async Task<T> AddAsync<T>(T entity, string key, string prefix) where T : SerialEntity
    {
        await using var context = Context();
        // Numbers the entity from its serial key and prefix and saves it, returning the stored
        // entity with its id.
        return await context.AddAndNumberAsync(entity, key, prefix);
    }

    public Task<Department> DepartmentAsync(string code, string name) =>
        AddAsync(new Department { Code = code, Name = name }, HumanResourceSerials.DepartmentKey, HumanResourceSerials.DepartmentPrefix);

    public Task<Employee> EmployeeAsync(string name, decimal monthlyPay = 20000m, Department? department = null,
        Action<Employee>? set = null)
    {
        // Pay defaults to 20000 a month, and the email is the lower-cased name with spaces turned
        // to dots, which tests use as the user's name claim.
        var employee = new Employee
        {
            Name = name, PayPeriod = PayPeriod.Monthly, PayRate = monthlyPay, DepartmentId = department?.Id,
            JoinedDate = new DateTime(2024, 1, 1), Email = name.ToLowerInvariant().Replace(' ', '.') + "@example.com"
        };
        // Runs before numbering, so a caller can change any stored field.
        set?.Invoke(employee);
        return AddAsync(employee, HumanResourceSerials.EmployeeKey, HumanResourceSerials.EmployeePrefix);
    }
}
