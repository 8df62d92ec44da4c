// Stand-in for the SQL Server provider's services inside EF Core: the SQLite provider's services,
// changed where SQL Server and SQLite differ for Best.
// - The context keeps its SQL Server connection string (GetConnectionString returns it); the
//   connection opens the SQLite file of the database the string names.
// - Creating, finding and dropping a database create, find and delete that file.
// - Schemas: a schema-qualified table or index is one SQLite name "schema.Name" (SQLite has no
//   schemas), in queries, updates, migrations and the migrations history table alike, so the
//   modules and tenants sharing one database keep their tables apart as schemas would.
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Stubs.SqlServer;

internal sealed class StandInRelationalConnection(
    RelationalConnectionDependencies dependencies,
    IRawSqlCommandBuilder rawSqlCommandBuilder,
    IDiagnosticsLogger<DbLoggerCategory.Infrastructure> logger)
    : SqliteRelationalConnection(dependencies, rawSqlCommandBuilder, logger)
{
    protected override string GetValidatedConnectionString()
        => SqlServerFiles.SqliteConnectionString(SqlServerFiles.DatabaseOf(base.GetValidatedConnectionString()));
}

internal sealed class StandInDatabaseCreator(
    RelationalDatabaseCreatorDependencies dependencies,
    ISqliteRelationalConnection connection,
    IRawSqlCommandBuilder rawSqlCommandBuilder)
    : SqliteDatabaseCreator(dependencies, connection, rawSqlCommandBuilder)
{
    private string Database => SqlServerFiles.DatabaseOf(Dependencies.Connection.ConnectionString);

    public override bool Exists() => File.Exists(SqlServerFiles.PathOf(Database));

    public override void Create()
    {
        Directory.CreateDirectory(SqlServerFiles.Folder);
        using var created = new SqliteConnection(SqlServerFiles.SqliteConnectionString(Database, create: true, pooling: false));
        created.Open();
        using var wal = created.CreateCommand();
        wal.CommandText = "PRAGMA journal_mode = 'wal';";
        wal.ExecuteNonQuery();
    }

    public override void Delete() => SqlServerFiles.Delete(Database);
}

internal sealed class StandInSqlGenerationHelper(RelationalSqlGenerationHelperDependencies dependencies)
    : SqliteSqlGenerationHelper(dependencies)
{
    public override string DelimitIdentifier(string name, string? schema)
        => DelimitIdentifier(SqlServerFiles.Qualified(name, schema));

    public override void DelimitIdentifier(StringBuilder builder, string name, string? schema)
        => DelimitIdentifier(builder, SqlServerFiles.Qualified(name, schema));
}

internal sealed class StandInHistoryRepository(HistoryRepositoryDependencies dependencies)
    : SqliteHistoryRepository(dependencies)
{
    protected override string ExistsSql
        => "SELECT COUNT(*) FROM \"sqlite_master\" WHERE \"name\" = "
            + Dependencies.TypeMappingSource.GetMapping(typeof(string)).GenerateSqlLiteral(SqlServerFiles.Qualified(TableName, TableSchema))
            + " AND \"type\" = 'table';";
}

/// <summary>
/// SQLite names indexes per database, SQL Server per table: an index takes its table's schema as
/// prefix. The statements SQLite's generator writes with bare table names (renaming a column, the
/// copy into a rebuilt table) are given the schema prefix too.
/// </summary>
internal sealed class StandInMigrationsSqlGenerator(
    MigrationsSqlGeneratorDependencies dependencies,
    IRelationalAnnotationProvider annotations)
    : SqliteMigrationsSqlGenerator(dependencies, annotations)
{
    private const string Rebuilt = "ef_temp_";

    /// <summary>Tables being rebuilt in a schema, by the name of their new copy.</summary>
    private readonly Dictionary<string, (string Table, string Schema)> rebuilds = [];

    protected override void Generate(CreateTableOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        if (operation.Name.StartsWith(Rebuilt, StringComparison.Ordinal) && operation.Schema is { } schema
            && SqlServerFiles.Qualified(operation.Name, schema) != operation.Name)
            rebuilds[operation.Name] = (operation.Name[Rebuilt.Length..], schema);
        base.Generate(operation, model, builder, terminate);
    }

    protected override void Generate(SqlOperation operation, IModel? model, MigrationCommandListBuilder builder)
    {
        var sql = Dependencies.SqlGenerationHelper;
        foreach (var (copy, (table, schema)) in rebuilds)
        {
            var insert = "INSERT INTO " + sql.DelimitIdentifier(copy);
            var from = "FROM " + sql.DelimitIdentifier(table);
            var last = operation.Sql.LastIndexOf(from, StringComparison.Ordinal);
            if (!operation.Sql.StartsWith(insert, StringComparison.Ordinal) || last < 0)
                continue;
            var text = "INSERT INTO " + sql.DelimitIdentifier(copy, schema) + operation.Sql[insert.Length..last]
                + "FROM " + sql.DelimitIdentifier(table, schema) + operation.Sql[(last + from.Length)..];
            rebuilds.Remove(copy);
            base.Generate(new SqlOperation { Sql = text, SuppressTransaction = operation.SuppressTransaction }, model, builder);
            return;
        }
        base.Generate(operation, model, builder);
    }

    protected override void Generate(RenameColumnOperation operation, IModel? model, MigrationCommandListBuilder builder)
    {
        var sql = Dependencies.SqlGenerationHelper;
        builder.Append("ALTER TABLE ").Append(sql.DelimitIdentifier(operation.Table, operation.Schema))
            .Append(" RENAME COLUMN ").Append(sql.DelimitIdentifier(operation.Name))
            .Append(" TO ").Append(sql.DelimitIdentifier(operation.NewName))
            .AppendLine(sql.StatementTerminator)
            .EndCommand();
    }

    protected override void Generate(CreateIndexOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        var name = operation.Name;
        operation.Name = SqlServerFiles.Qualified(name, operation.Schema);
        try { base.Generate(operation, model, builder, terminate); }
        finally { operation.Name = name; }
    }

    protected override void Generate(DropIndexOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        var name = operation.Name;
        operation.Name = SqlServerFiles.Qualified(name, operation.Schema);
        try { base.Generate(operation, model, builder, terminate); }
        finally { operation.Name = name; }
    }

    /// <summary>A table keeps its schema prefix when renamed; a move to another schema is a rename.</summary>
    protected override void Generate(RenameTableOperation operation, IModel? model, MigrationCommandListBuilder builder)
    {
        var from = SqlServerFiles.Qualified(operation.Name, operation.Schema);
        var to = SqlServerFiles.Qualified(operation.NewName ?? operation.Name, operation.NewSchema);
        if (from == to)
            return;
        var sql = Dependencies.SqlGenerationHelper;
        builder.Append("ALTER TABLE ").Append(sql.DelimitIdentifier(from))
            .Append(" RENAME TO ").Append(sql.DelimitIdentifier(to))
            .AppendLine(sql.StatementTerminator)
            .EndCommand();
    }
}

/// <summary>Marks a context as set up by <c>UseSqlServer</c>, for <c>IsSqlServer()</c>.</summary>
internal sealed class SqlServerStandInExtension : IDbContextOptionsExtension
{
    public DbContextOptionsExtensionInfo Info => new ExtensionInfo(this);

    public void ApplyServices(IServiceCollection services) { }

    public void Validate(IDbContextOptions options) { }

    private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
    {
        public override bool IsDatabaseProvider => false;
        public override string LogFragment => "SqlServerStandIn ";
        public override int GetServiceProviderHashCode() => 0;
        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;
        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) => debugInfo["SqlServerStandIn"] = "1";
    }
}
