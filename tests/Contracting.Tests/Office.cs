using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Contracting.Tests;

/// <summary>
/// A contracting database of the test's own, set up as the site sets it up: the context factory on
/// UseSqlServer (the stand-in, one file per database in a temporary folder) and migrated on start.
/// </summary>
public sealed class Office : IAsyncDisposable
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), $"contracting-tests-{Environment.ProcessId}");

    static Office()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", Folder);
    }

    private readonly ServiceProvider services;

    public IDbContextFactory<ContractingDbContext> Factory { get; }

    public IServiceProvider Services => services;

    private Office(string connection)
    {
        var collection = new ServiceCollection();
        collection.AddDbContextFactory<ContractingDbContext>(options => options.UseSqlServer(connection));
        collection.AddScoped<DayEndSettingsService>();
        collection.AddScoped<Best.Core.Tenancy.ITenantCompanyStore, TenantCompanyStore>();
        services = collection.BuildServiceProvider();
        Factory = services.GetRequiredService<IDbContextFactory<ContractingDbContext>>();
    }

    /// <summary>A new, migrated database.</summary>
    public static async Task<Office> OpenAsync(bool migrate = true)
    {
        var office = new Office($"Server=.;Database=contracting_{Guid.NewGuid():N};Trusted_Connection=True");
        if (migrate)
        {
            await using var context = office.Context();
            await context.Database.MigrateAsync();
        }
        return office;
    }

    public ContractingDbContext Context() => Factory.CreateDbContext();

    /// <summary>Adds a record with its serial, as the API's create calls do.</summary>
    public async Task<T> AddAsync<T>(T entity, string key, string prefix) where T : SerialEntity
    {
        await Factory.AddAsync(entity, key, prefix, (e, serial) => e.SerialNumber = serial);
        return entity;
    }

    /// <summary>A customer with one active project of the given category.</summary>
    public async Task<Project> ProjectAsync(string name = "Villa", ProjectStatus status = ProjectStatus.Active)
    {
        var customer = await AddAsync(new Customer { Name = name + " owner", Location = "Trichy" },
            ContractingSerials.CustomerKey, ContractingSerials.CustomerPrefix);
        return await AddAsync(new Project { Name = name, CustomerId = customer.Id, Category = ProjectCategory.Construction, Status = status },
            ContractingSerials.ProjectKey, ContractingSerials.ProjectPrefix);
    }

    public async ValueTask DisposeAsync()
    {
        await using (var context = Context())
            await context.Database.EnsureDeletedAsync();
        await services.DisposeAsync();
    }
}
