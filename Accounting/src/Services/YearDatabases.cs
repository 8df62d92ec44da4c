using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Accounting.Data;
using Best.Core.Data;
using Best.Core.Tenancy;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Accounting.Services;

/// <summary>
/// The seam between the accounting core and where each year's data lives:
/// <list type="bullet">
/// <item>One database per year (<see cref="SqlServerYearDatabaseProvider"/>, SingleDatabase off):
/// named "Best_Accounting_" + the year ("Best_Accounting_2025_26").</item>
/// <item>One schema per year in a shared database (<see cref="SqlServerYearDatabaseProvider"/>, SingleDatabase on),
/// named for the tenant in multi-tenant mode.</item>
/// </list>
/// </summary>
public interface IYearDatabaseProvider
{
    /// <summary>EF options pointing at the named year database.</summary>
    DbContextOptions<AccountingDbContext> OptionsFor(string databaseName);

    /// <summary>Whether the year database already exists.</summary>
    Task<bool> ExistsAsync(string databaseName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Brings the year database's schema up to this build.
    /// </summary>
    Task EnsureMigratedAsync(string databaseName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops a year's database entirely - books the user started by mistake.
    /// </summary>
    Task DeleteAsync(string databaseName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the year's books hold no tables at all yet. False by default;
    /// <see cref="SqlServerYearDatabaseProvider"/> implements it.
    /// </summary>
    Task<bool> IsEmptyAsync(string databaseName, CancellationToken cancellationToken = default) => Task.FromResult(false);
}

/// <summary>
/// A year database name, derived deterministically from the year's name.
/// </summary>
public static partial class YearDatabaseNames
{
    /// <summary>
    /// Capped at 128 characters, SQL Server's identifier limit, and anchored at both ends so the
    /// whole name must match.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]{1,128}$")]
    private static partial Regex Safe();

    /// <summary>Database names end up in SQL; anything but letters, digits and underscores is refused.</summary>
    public static bool IsSafe(string name) => Safe().IsMatch(name);

    public static string For(string prefix, string yearName)
    {
        // Any run of chars that are not letters or digits collapses to one underscore - "2025/26" becomes 2025_26.
        var clean = Regex.Replace(yearName.Trim(), @"[^A-Za-z0-9]+", "_").Trim('_');
        // The result is not validated here; OptionsFor rejects an unsafe name when it is used.
        return prefix + clean;
    }
}

/// <summary>
/// The SQL Server year database provider, in both modes (SingleDatabase):
/// <list type="bullet">
/// <item>Off: a year's books are a whole database ("Best_Accounting_" + the year) on the registry's server.</item>
/// <item>On: a year's books are a schema in the shared database, named for the tenant in multi-tenant mode.</item>
/// </list>
/// </summary>
public sealed class SqlServerYearDatabaseProvider : IYearDatabaseProvider
{
    private AccountingOptions options;

    // Year books migrated this process. The Lazy makes one migration run even when several callers ask at once;
    // the rest await the same task. A failed attempt is dropped so the next call retries.
    // Keyed by schema in single-database or multi-tenant mode, by database name otherwise.
    private readonly ConcurrentDictionary<string, System.Lazy<Task>> migrated = new(StringComparer.OrdinalIgnoreCase);

    public SqlServerYearDatabaseProvider(AccountingOptions options)
    {
        this.options = options;
    }

    /// <summary>The schema a name's books live under in multi-tenant mode (the Tenancy.TenantNames.Schema terms).</summary>
    private string SchemaOf(string databaseName)
    {
        if (!options.Tenancy)
        {
            return databaseName;
        }

        // The name is lower-cased, so "Best_Accounting_2025_26" and "best_accounting_2025_26" map
        // to the same tenant schema. This needs a current tenant code.
        return TenantNames.Schema(TenantContext.RequireCode(), databaseName.ToLowerInvariant());
    }

    /// <summary>What `migrated` keys on: the schema (single-database or multi-tenant) or the database (one per year).</summary>
    private string MigratedKey(string databaseName) => options.SingleDatabase || options.Tenancy ? SchemaOf(databaseName) : databaseName;

    public DbContextOptions<AccountingDbContext> OptionsFor(string databaseName)
    {
        // Every context passes through here, so each query and drop works only with a name that is
        // letters, digits and underscores.
        if (!YearDatabaseNames.IsSafe(databaseName))
        {
            throw new ArgumentException($"'{databaseName}' is not a valid year database name.", nameof(databaseName));
        }

        if (options.SingleDatabase)
        {
            // Single database: the shared connection, with the year's schema pinned onto every query.
            var builder = new DbContextOptionsBuilder<AccountingDbContext>();
            builder.UseSqlServer(options.RegistryConnectionString);
            builder.UseModuleSchema(SchemaOf(databaseName));
            return builder.Options;
        }

        // One database per year: same server, the year's database name swapped into the catalog.
        var connection = new SqlConnectionStringBuilder(options.RegistryConnectionString) { InitialCatalog = databaseName };
        return new DbContextOptionsBuilder<AccountingDbContext>()
            .UseSqlServer(connection.ConnectionString)
            .Options;
    }

    /// <summary>No tables in the year's schema (single database) or in the year's database yet.</summary>
    public async Task<bool> IsEmptyAsync(string databaseName, CancellationToken cancellationToken = default)
    {
        // The context opens on the year's own connection. In single-database mode that is the
        // shared database, so the count is filtered by schema.
        await using var context = new AccountingDbContext(OptionsFor(databaseName));
        if (options.SingleDatabase)
        {
            var tables = await context.Database
                .SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE s.name = {0}", SchemaOf(databaseName))
                .SingleAsync(cancellationToken);
            return tables == 0;
        }

        // System-shipped tables are excluded so that only the app's tables count toward "not
        // empty".
        var tableCount = await context.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM sys.tables WHERE is_ms_shipped = 0").SingleAsync(cancellationToken);
        return tableCount == 0;
    }

    /// <summary>Single database: the year's schema holds tables; one database per year: the year's database exists.</summary>
    public async Task<bool> ExistsAsync(string databaseName, CancellationToken cancellationToken = default)
    {
        await using var context = new AccountingDbContext(OptionsFor(databaseName));

        if (options.SingleDatabase)
        {
            // Same schema check IsEmptyAsync counts, from the other side - IsEmptyAsync and ExistsAsync cannot disagree.
            var tables = await context.Database
                .SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE s.name = {0}", SchemaOf(databaseName))
                .SingleAsync(cancellationToken);
            return tables > 0;
        }

        // The relational database creator, reached through the context's own services.
        return await ((RelationalDatabaseCreator)context.GetService<IDatabaseCreator>()).ExistsAsync(cancellationToken);
    }

    public Task EnsureMigratedAsync(string databaseName, CancellationToken cancellationToken = default) =>
        migrated.GetOrAdd(MigratedKey(databaseName), _ => new Lazy<Task>(() => MigrateAsync(databaseName, CancellationToken.None)))
            .Value
            .ContinueWith(task =>
            {
                // A successful task stays cached, so later calls for the same key complete at once
                // without reaching the database.
                if (task.IsFaulted || task.IsCanceled)
                {
                    // A faulted/cancelled cell must not be left to be handed out as "done" - drop it so the next
                    // EnsureMigratedAsync call retries instead of returning the stale failed task.
                    migrated.TryRemove(MigratedKey(databaseName), out _);
                }
                // Returning the task itself and unwrapping it passes its outcome and exception
                // through to the caller.
                return task;
            }, cancellationToken)
            .Unwrap();

    /// <summary>
    /// Runs the year database's pending model migrations.
    /// </summary>
    private async Task MigrateAsync(string databaseName, CancellationToken cancellationToken)
    {
        await using var context = new AccountingDbContext(OptionsFor(databaseName));
        await context.Database.MigrateAsync(cancellationToken);
    }

    public async Task DeleteAsync(string databaseName, CancellationToken cancellationToken = default)
    {
        // Tenant and schema books are never dropped here; only whole per-year databases are.
        if (options.SingleDatabase || options.Tenancy)
        {
            throw new System.InvalidOperationException("A financial year's books are a schema of the shared database here; they are never deleted from the app.");
        }

        // A year created again under the same name must be migrated again.
        migrated.TryRemove(databaseName, out _);

        await using var context = new AccountingDbContext(OptionsFor(databaseName));
        await context.Database.EnsureDeletedAsync(cancellationToken);
    }
}
