using Best.Core.Data;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace Best.Modules;

/// <summary>
/// How the database is laid out.
/// </summary>
/// <remarks>
/// Normally one database per module. When <see cref="SingleDatabaseSetting"/> is on, they
/// collapse into one - separate schemas inside the single name's database, so a backup or a
/// move is one database. Each module keeps its own schema.
/// </remarks>
public static class BestDatabase
{
    public const string SingleDatabaseSetting = "Database:SingleDatabase";

    public const string ContractingSchema = "contracting";
    public const string HumanResourceSchema = "hr";
    public const string AccountingSchema = "acct";
    public const string PointOfSaleSchema = "pos";
    public const string EducationSchema = "edu";

    /// <summary>
    /// Tenancy forces single-database mode even when SingleDatabaseSetting is false or unset.
    /// </summary>
    public static bool IsSingle(IConfiguration configuration) =>
        configuration.GetValue<bool>(SingleDatabaseSetting) || IsTenancy(configuration);

    /// <summary>
    /// Whether tenancy is enabled: each tenant has its own copy of the modules.
    /// </summary>
    /// <remarks>
    /// Tenancy implies a single database: the copies live inside it as one schema each.
    /// </remarks>
    public static bool IsTenancy(IConfiguration configuration) =>
        TenancyOptions.From(configuration).Enabled;

    /// <summary>
    /// Registers a module's context factory - one database, or one schema of the same name
    /// when a single database is on.
    /// </summary>
    /// <remarks>
    /// Under tenancy the factory opens each tenant's copy in that tenant's schema.
    /// </remarks>
    public static void AddModuleDbContextFactory<TDb>(this IServiceCollection services,
        IConfiguration configuration, string connection, string schema,
        Func<DbContextOptions<TDb>, TDb> create,
        Action<IServiceProvider, DbContextOptionsBuilder>? extra = null) where TDb : DbContext
    {
        // Under tenancy each tenant gets its own schema, and the extra options callback is not
        // applied. It is used only on the non-tenant path below.
        if (IsTenancy(configuration))
            services.AddSingleton<IDbContextFactory<TDb>>(new TenantDbContextFactory<TDb>(
                schema,
                tenant => TenantDbOptions.InSchema<TDb>(connection, tenant,
                    // Contracting's and Human Resource's copies carry the server copy guard.
                    schema is ContractingSchema or HumanResourceSchema
                        ? _ => _.AddInterceptors(ServerCopyGuard.Instance) : null),
                create));
        else
            services.AddDbContextFactory<TDb>((sp, options) =>
            {
                // The module schema is applied only in single-database mode. With one database per
                // module, the default schema stays.
                options.UseSqlServer(connection).UseModuleSchemaIfSingle(configuration, schema);
                extra?.Invoke(sp, options);
            });
    }

    /// <summary>
    /// The connection a module's context connects with.
    /// </summary>
    /// <remarks>
    /// Each module has its own name. An install can still point a module at the one it
    /// used to have through <paramref name="alternativeName"/>. When one database holds
    /// them all, every module uses DefaultConnection.
    /// </remarks>
    public static string Connection(IConfiguration configuration, string name,
        string? alternativeName = null)
    {
        // In single mode the name and alternativeName are ignored entirely.
        if (IsSingle(configuration))
        {
            string? shared = configuration.GetConnectionString("DefaultConnection");
            if (string.IsNullOrEmpty(shared))
                throw new InvalidOperationException(
                    $"{SingleDatabaseSetting} is on but ConnectionStrings:DefaultConnection is not set.");
            return shared;
        }

        // The lookup order is name, then alternativeName, then throw. A connection string set to
        // empty under name is still returned as found.
        return configuration.GetConnectionString(name)
            ?? (alternativeName is not null ? configuration.GetConnectionString(alternativeName) : null)
            ?? throw new InvalidOperationException($"Connection string '{name}' not found.");
    }

    /// <summary>
    /// Puts a context connection in its module's schema, when one database holds them all.
    /// </summary>
    public static DbContextOptionsBuilder UseModuleSchemaIfSingle(
        this DbContextOptionsBuilder options, IConfiguration configuration, string schema) =>
        IsSingle(configuration) ? options.UseModuleSchema(schema) : options;
}
