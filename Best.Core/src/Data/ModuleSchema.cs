using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections;
using System.Reflection;

namespace Best.Core.Data;

/// <summary>
/// One schema per module when one database holds them all: a connection opened with
/// <see cref="UseModuleSchema"/> puts its context's tables, and its migration history, in that
/// schema; without it the database's default schema stays.
/// </summary>
public static class ModuleSchema
{
    /// <summary>Puts the context's tables in <paramref name="schema"/>. Call after the database provider.</summary>
    public static DbContextOptionsBuilder UseModuleSchema(this DbContextOptionsBuilder options, string schema)
    {
        var infrastructure = (IDbContextOptionsBuilderInfrastructure)options;
        infrastructure.AddOrUpdateExtension(new SchemaExtension(schema));
        // Each schema keeps its own migration history, so every copy is migrated on its own.
        if (options.Options.Extensions.OfType<RelationalOptionsExtension>().FirstOrDefault() is { } relational)
            infrastructure.AddOrUpdateExtension(relational.WithMigrationsHistoryTableSchema(schema));
        // One context type builds one model per schema.
        options.ReplaceService<IModelCacheKeyFactory, SchemaModelCacheKeyFactory>();
        // The migrations are written without a schema: their tables go into this one.
        options.ReplaceService<IMigrationsAssembly, SchemaMigrationsAssembly>();
        // The snapshot is written without a schema too, so the model differs from it by that alone.
        options.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        return options;
    }

    /// <summary>Called first in OnModelCreating: makes the connection's module schema the model's default.</summary>
    public static void ApplyModuleSchema(this ModelBuilder modelBuilder, DbContext context)
    {
        if (SchemaOf(context) is { } schema) modelBuilder.HasDefaultSchema(schema);
    }

    private static string? SchemaOf(DbContext context) =>
        context.GetService<IDbContextOptions>().FindExtension<SchemaExtension>()?.Schema;

#pragma warning disable EF1001 // MigrationsAssembly is EF's own; only its migrations' schema is filled in here.
    private sealed class SchemaMigrationsAssembly(ICurrentDbContext currentContext, IDbContextOptions options,
        IMigrationsIdGenerator idGenerator, IDiagnosticsLogger<DbLoggerCategory.Migrations> logger)
        : MigrationsAssembly(currentContext, options, idGenerator, logger)
    {
        public override Migration CreateMigration(TypeInfo migrationClass, string activeProvider)
        {
            var migration = base.CreateMigration(migrationClass, activeProvider);
            if (SchemaOf(currentContext.Context) is { } schema)
            {
                var tables = currentContext.Context.Model.GetRelationalModel();
                foreach (var operation in migration.UpOperations)
                {
                    FillSchema(operation, schema);
                    // Seed rows name their column types, which the migration's own model holds without the schema.
                    if (operation is InsertDataOperation { ColumnTypes: null } insert && tables.FindTable(insert.Table, schema) is { } table)
                        insert.ColumnTypes = insert.Columns.Select(c => table.FindColumn(c)?.StoreType!).ToArray();
                }
                // A migration need not be reversible: its Down is then filled if it is ever asked for.
                try { foreach (var operation in migration.DownOperations) FillSchema(operation, schema); }
                catch (NotSupportedException) { }
                // Its target model is written without a schema as well; the tables SQLite rebuilds for
                // its operations (a foreign key added to a table) are looked up there, in this schema.
                if (migration.TargetModel is not null) TargetModel.SetValue(migration, TargetModelIn(migration, schema));
            }
            return migration;
        }

        private static readonly FieldInfo TargetModel =
            typeof(Migration).GetField("_targetModel", BindingFlags.NonPublic | BindingFlags.Instance)!;

        private static readonly MethodInfo BuildTargetModel =
            typeof(Migration).GetMethod("BuildTargetModel", BindingFlags.NonPublic | BindingFlags.Instance)!;

        /// <summary>The migration's target model with its tables in <paramref name="schema"/>.</summary>
        private static IModel TargetModelIn(Migration migration, string schema)
        {
            var builder = new ModelBuilder();
            builder.HasDefaultSchema(schema);
            BuildTargetModel.Invoke(migration, [builder]);
            return builder.FinalizeModel();
        }

        /// <summary>Sets every schema the operation (and the columns, keys and indexes in it) leaves empty.</summary>
        private static void FillSchema(object operation, string schema)
        {
            foreach (var property in operation.GetType().GetProperties())
            {
                if (property.PropertyType == typeof(string) && property.CanWrite && property.Name.EndsWith("Schema")
                    && property.GetValue(operation) is null)
                    property.SetValue(operation, schema);
                else if (typeof(MigrationOperation).IsAssignableFrom(property.PropertyType)
                    && property.GetValue(operation) is { } inner)
                    FillSchema(inner, schema);
                else if (property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
                    && property.GetIndexParameters().Length == 0 && property.GetValue(operation) is IEnumerable items)
                    foreach (var item in items.OfType<MigrationOperation>()) FillSchema(item, schema);
            }
        }
    }
#pragma warning restore EF1001

    private sealed class SchemaModelCacheKeyFactory : IModelCacheKeyFactory
    {
        public object Create(DbContext context, bool designTime) => (context.GetType(), SchemaOf(context), designTime);
    }

    private sealed class SchemaExtension(string schema) : IDbContextOptionsExtension
    {
        public string Schema { get; } = schema;

        public DbContextOptionsExtensionInfo Info => new SchemaInfo(this);

        public void ApplyServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services) { }

        public void Validate(IDbContextOptions options) { }

        private sealed class SchemaInfo(SchemaExtension extension) : DbContextOptionsExtensionInfo(extension)
        {
            public override bool IsDatabaseProvider => false;

            public override string LogFragment => $"ModuleSchema={extension.Schema} ";

            // The schema changes the model, not the services: every schema shares one service provider.
            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is SchemaInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) =>
                debugInfo["ModuleSchema"] = extension.Schema;
        }
    }
}
