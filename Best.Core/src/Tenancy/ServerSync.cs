using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Best.Core.Tenancy;

/// <summary>A module database server sync keeps: the module's key and its connection.</summary>
public sealed record SyncSource(string Module, string ConnectionString);

/// <summary>What the applying end of a sync does to stay safe: a restore point first, and the migrations it knows.</summary>
public interface ISyncLocalSafety
{
    /// <summary>Takes a restore point; returns its name.</summary>
    Task<string?> BackupDatabasesAsync(CancellationToken cancellationToken);

    Task RestoreDatabasesAsync(string backup, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> KnownMigrationsAsync(string module, CancellationToken cancellationToken);

    Task MigrateAsync(string module, string target, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps a server copy read-only: where this install holds a copy that server sync fills from
/// another, the contexts carrying <see cref="Instance"/> refuse to save changes of their own.
/// </summary>
public sealed class ServerCopyGuard : SaveChangesInterceptor
{
    public static ServerCopyGuard Instance { get; } = new();

    /// <summary>True while this install holds a server copy; set by server sync.</summary>
    public static bool IsServerCopy { get; set; }

    private ServerCopyGuard() { }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Refuse();
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Refuse();
        return ValueTask.FromResult(result);
    }

    private static void Refuse()
    {
        if (IsServerCopy)
            throw new InvalidOperationException("This is a server copy: its data changes only through server sync.");
    }
}

/// <summary>The module databases this install syncs with head office.</summary>
public sealed class ServerSyncClient(IReadOnlyList<SyncSource> sources, ISyncLocalSafety safety)
{
    public IReadOnlyList<SyncSource> Sources { get; } = sources;

    /// <summary>Raised once a copy has been put back.</summary>
    public event Action? Restored;

    /// <summary>Puts the named copy of the databases back.</summary>
    public async Task RestoreAsync(string backup, CancellationToken cancellationToken)
    {
        await safety.RestoreDatabasesAsync(backup, cancellationToken);
        Restored?.Invoke();
    }
}

/// <summary>
/// The applying end of server sync: a copy made at migrations this build knows is put in after a
/// restore point is taken, and each module's database is brought up to this build's last migration;
/// a failure puts the restore point back.
/// The install then holds a server copy (<see cref="ServerCopyGuard"/>).
/// </summary>
public sealed class ServerSyncApplier(ISyncLocalSafety safety)
{
    /// <summary>Raised once a copy has been applied.</summary>
    public event Action? Applied;

    public async Task ApplyAsync(string copy, IReadOnlyDictionary<string, string> migrationByModule, CancellationToken cancellationToken)
    {
        var latest = new Dictionary<string, string>();
        foreach (var (module, migration) in migrationByModule)
        {
            var known = await safety.KnownMigrationsAsync(module, cancellationToken);
            if (!known.Contains(migration))
                throw new InvalidOperationException($"The copy of {module} was made at migration {migration}, which this build does not know.");
            latest[module] = known[^1];
        }

        var restorePoint = await safety.BackupDatabasesAsync(cancellationToken)
            ?? throw new InvalidOperationException("No restore point could be taken; the copy is not applied.");
        try
        {
            await safety.RestoreDatabasesAsync(copy, cancellationToken);
            foreach (var (module, migration) in latest)
                await safety.MigrateAsync(module, migration, cancellationToken);
        }
        catch
        {
            await safety.RestoreDatabasesAsync(restorePoint, CancellationToken.None);
            throw;
        }
        ServerCopyGuard.IsServerCopy = true;
        Applied?.Invoke();
    }
}
