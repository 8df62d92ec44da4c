using Best.Core.Tenancy;

using Contracting.Data;

using HumanResource.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Data;

/// <summary>
/// The self-hosted version of <see cref="ISyncLocalSafety"/>, wired onto the
/// services the applying end owns.
/// </summary>
public sealed class ServerSyncLocalSafety : ISyncLocalSafety
{
    private readonly IServiceScopeFactory scopes;
    private readonly IServiceProvider services;

    public ServerSyncLocalSafety(IServiceScopeFactory scopes, IServiceProvider services)
        => (this.scopes, this.services) = (scopes, services);

    /// <summary>
    /// Takes a restore point through the module's own archive service and
    /// returns the archive's name. A scope because
    /// <see cref="DatabaseBackupService"/> is scoped and this runs in the singleton.
    /// </summary>
    public async Task<string?> BackupDatabasesAsync(CancellationToken cancellationToken)
    {
        // Disposed after the call, together with the scoped service and its factories.
        using var scope = scopes.CreateScope();
        (string name, var results) = await scope.ServiceProvider
            .GetRequiredService<DatabaseBackupService>().CreateBackupAsync();

        // Missing or locked databases are recorded per database rather than
        // thrown (see CreateBackupAsync); a sync's "made a restore point" claim
        // is only true if the archive is actually complete.
        DatabaseOperationResult failed = results.FirstOrDefault(r => !r.Success);
        // Any one failed database makes the whole restore point count as failed, even though the
        // archive file already exists on disk.
        if (failed != null)
            throw new InvalidOperationException(
                $"The backup before the restore failed ({failed.DatabaseName}: {failed.ErrorMessage}); nothing was changed.");
        return name;
    }

    /// <summary>
    /// Puts the named backup back, failing on the first database that could
    /// not be restored.
    /// </summary>
    public async Task RestoreDatabasesAsync(string backup, CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        // The cancellation token is not passed on, so a restore in progress runs to the end.
        var results = await scope.ServiceProvider
            .GetRequiredService<DatabaseBackupService>().RestoreBackupAsync(backup);
        DatabaseOperationResult failed = results.FirstOrDefault(r => !r.Success);
        // Reports only the first failure; later databases were still attempted and may already
        // have been restored.
        if (failed != null) throw new InvalidOperationException($"{failed.DatabaseName}: {failed.ErrorMessage}");
    }

    public async Task<IReadOnlyList<string>> KnownMigrationsAsync(string module, CancellationToken cancellationToken)
    {
        // Disposed on return; the migration list comes from the compiled assembly, not from the
        // database.
        await using DbContext context = await ContextAsync(module, cancellationToken);
        return [.. context.Database.GetMigrations()];
    }

    /// <summary>
    /// The whole migrator, not a row written into __EFMigrationsHistory — a
    /// column or table from a new migration does not exist until the
    /// migration runs, whatever the history table says.
    /// </summary>
    public async Task MigrateAsync(string module, string target, CancellationToken cancellationToken)
    {
        await using DbContext context = await ContextAsync(module, cancellationToken);
        // The target is a migration name; rolling back to an earlier target drops those
        // migrations' columns and tables, and their data with them.
        await context.GetService<IMigrator>().MigrateAsync(target, cancellationToken);
    }

    /// <summary>
    /// From the context's own factory rather than from a connection string
    /// copied out here.
    /// </summary>
    private async Task<DbContext> ContextAsync(string module, CancellationToken cancellationToken) => module switch
    {
        "contracting" => await services.GetRequiredService<IDbContextFactory<ContractingDbContext>>().CreateDbContextAsync(cancellationToken),
        "hr" => await services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>().CreateDbContextAsync(cancellationToken),
        _ => throw new InvalidOperationException($"There is no module \"{module}\" to restore."),
    };
}
