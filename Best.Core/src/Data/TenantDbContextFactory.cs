using System.Collections.Concurrent;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Data;

/// <summary>
/// Opens a module's context in the current tenant's copy of it: the tenant's own schema for the
/// module (<see cref="TenantNames.Schema"/>). Each tenant's options are built once and reused.
/// </summary>
public sealed class TenantDbContextFactory<TContext>(
    string schema,
    Func<string, DbContextOptions<TContext>> optionsFor,
    Func<DbContextOptions<TContext>, TContext> create) : IDbContextFactory<TContext>
    where TContext : DbContext
{
    private readonly ConcurrentDictionary<string, DbContextOptions<TContext>> options = new();

    public TContext CreateDbContext() =>
        create(options.GetOrAdd(TenantNames.Schema(TenantContext.RequireCode(), schema), optionsFor));

    public Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(CreateDbContext());
}

/// <summary>Options for a context kept in one schema of a shared database.</summary>
public static class TenantDbOptions
{
    /// <summary>
    /// Options on <paramref name="connection"/> with the tables in <paramref name="schema"/>;
    /// <paramref name="extra"/> adds to them (an interceptor, say).
    /// </summary>
    public static DbContextOptions<TContext> InSchema<TContext>(string connection, string schema,
        Action<DbContextOptionsBuilder>? extra = null) where TContext : DbContext
    {
        var builder = new DbContextOptionsBuilder<TContext>();
        builder.UseSqlServer(connection);
        builder.UseModuleSchema(schema);
        extra?.Invoke(builder);
        return builder.Options;
    }
}
