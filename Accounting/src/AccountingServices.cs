/*
 * Wires the accounting module into dependency injection, either fully or in a disabled mode.
 * AddAccountingServices builds one AccountingOptions from its arguments and registers it beside an
 * enabled feature flag. It then picks the registry context factory: a tenant-schema factory when
 * tenancy is on, otherwise a SQL Server factory. After that it adds the year-database,
 * financial-year, posting and legacy-import services. AddAccountingDisabled registers only a
 * disabled flag and a separate accounting context factory.
 */
namespace Accounting;

using System.IO;
using Accounting.Data;
using Accounting.Import;
using Accounting.Services;
using Best.Core.Data;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

public static class AccountingServices
{
    public const string ConnectionStringName = "AccountingConnection";

    public static IServiceCollection AddAccountingServices(
        this IServiceCollection services,
        string registryConnectionString,
        string? databasePrefix = null,
        bool adoptEmptyDatabases = false,
        string? singleDatabaseSchema = null,
        bool tenancy = false)
    {
        // With tenancy on and no schema given, the schema defaults to "acct", so the
        // null-forgiving use in the tenant factory below gets a value.
        if (tenancy && singleDatabaseSchema == null)
        {
            singleDatabaseSchema = "acct";
        }

        var options = new AccountingOptions
        {
            RegistryConnectionString = registryConnectionString,
            AdoptEmptyDatabases = adoptEmptyDatabases,
            RegistrySchema = singleDatabaseSchema,
            Tenancy = tenancy
        };
        // A null or blank prefix leaves DatabasePrefix at its AccountingOptions default; otherwise
        // surrounding spaces are trimmed, so " fy " becomes "fy".
        if (!string.IsNullOrWhiteSpace(databasePrefix))
        {
            options.DatabasePrefix = databasePrefix.Trim();
        }

        services.AddSingleton(new AccountingFeature(Enabled: true));
        services.AddSingleton(options);

        if (tenancy)
        {
            services.AddSingleton<IDbContextFactory<AccountingRegistryDbContext>>(
                new TenantDbContextFactory<AccountingRegistryDbContext>(
                    singleDatabaseSchema!,
                    schema => TenantDbOptions.InSchema<AccountingRegistryDbContext>(registryConnectionString, schema),
                    options => new AccountingRegistryDbContext(options)));
        }
        else
        {
            // Registered with singleton lifetime, the same as the tenant factory in the other
            // branch.
            services.AddDbContextFactory<AccountingRegistryDbContext>(o =>
            {
                o.UseSqlServer(registryConnectionString);
                if (singleDatabaseSchema != null) o.UseModuleSchema(singleDatabaseSchema);
            }, ServiceLifetime.Singleton);
        }
        services.AddSingleton<IYearDatabaseProvider, SqlServerYearDatabaseProvider>();
        services.AddSingleton<FinancialYearContext>();
        // The interface resolves to the same singleton instance as the concrete class, so both
        // share one state.
        services.AddSingleton<IFinancialYearContext>(sp => sp.GetRequiredService<FinancialYearContext>());
        services.AddSingleton<FinancialYearService>();
        services.AddSingleton<DefaultYearBootstrap>();
        // Scoped, unlike the singleton registry factory, so each scope gets its own year context
        // factory.
        services.AddScoped<IDbContextFactory<AccountingDbContext>, UserAwareYearDbContextFactory>();
        services.AddScoped<PostingService>();
        services.AddScoped<CostCentreSelection>();

        services.AddSingleton<ILegacyExporter, Win32LegacyExporter>();
        // TryAdd keeps any ImportLogStore registered before this call; only when none exists is
        // one created under the temp folder.
        services.TryAddSingleton(new ImportLogStore(Path.Combine(Path.GetTempPath(), "BestLegacyImportLogs")));
        services.AddSingleton<LegacyImportService>();

        return services;
    }

    public static IServiceCollection AddAccountingDisabled(this IServiceCollection services)
    {
        services.AddSingleton(new AccountingFeature(Enabled: false));
        // Disabled mode registers just this flag and factory and none of the other accounting
        // services.
        services.AddSingleton<IDbContextFactory<AccountingDbContext>>(new DisabledAccountingDbContextFactory());
        return services;
    }
}
