namespace Accounting.Services;

/// <summary>
/// How the app finds its year databases: either one database per year on the registry's server, or - in
/// single-database mode - one schema per year inside a shared database.
/// </summary>
public sealed class AccountingOptions
{
    /// <summary>
    /// The server's connection string - a per-year database connection only swaps in the year database's name.
    /// </summary>
    public string RegistryConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Prefixed to each year's database name - "Best_Accounting_2025_26".
    /// </summary>
    public string DatabasePrefix { get; set; } = "Best_Accounting_";

    /// <summary>
    /// Whether ensuring a year's database creates it with the schema when it does not exist yet - handy in
    /// development; appending a year to an existing install should create its database deliberately.
    /// </summary>
    public bool AdoptEmptyDatabases { get; set; }

    /// <summary>
    /// Single-database mode: a year's books live in a schema of a shared database instead of a database of
    /// their own. On whenever <see cref="RegistrySchema"/> is set.
    /// </summary>
    public bool SingleDatabase => RegistrySchema is not null;

    /// <summary>
    /// Multi-tenant mode: a year's schema is named for the current tenant, read off
    /// <see cref="Best.Core.Tenancy.TenantContext"/> per request.
    /// </summary>
    public bool Tenancy { get; set; }

    /// <summary>
    /// The schema the books' tables live under in single-database mode. Null keeps one database per year.
    /// </summary>
    public string? RegistrySchema { get; set; }
}
