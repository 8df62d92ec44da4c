// Stand-in for Microsoft.EntityFrameworkCore.SqlServer's UseSqlServer: the context runs on EF Core's
// SQLite provider, on the SQLite file of the database the connection string names (see
// SqlServerFiles), with the SQL Server differences Best relies on kept (StandInServices, SysCatalog).
using Best.Stubs.SqlServer;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDbContextOptionsExtensions
{
    public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
    {
        ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(new SqlServerStandInExtension());
        return optionsBuilder
            .UseSqlite(connectionString)
            .ReplaceService<ISqliteRelationalConnection, StandInRelationalConnection>()
            .ReplaceService<IRelationalDatabaseCreator, StandInDatabaseCreator>()
            .ReplaceService<ISqlGenerationHelper, StandInSqlGenerationHelper>()
            .ReplaceService<IHistoryRepository, StandInHistoryRepository>()
            .ReplaceService<IMigrationsSqlGenerator, StandInMigrationsSqlGenerator>()
            .ReplaceService<IRelationalTypeMappingSource, StandInTypeMappingSource>()
            .AddInterceptors(SysCatalogInterceptor.Instance)
            // Schemas are kept (as name prefixes), so SQLite's "schemas are ignored" warning does not hold.
            .ConfigureWarnings(warnings => warnings.Ignore(SqliteEventId.SchemaConfiguredWarning));
    }

    public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, string connectionString)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString);
}
