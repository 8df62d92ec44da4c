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
