using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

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
        // The migrations are written without a schema, so the model differs from their snapshot by it.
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
