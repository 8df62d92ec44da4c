using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;

using Contracting.Data;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using HumanResource.Data;

using Best.Core.Branding;
using Best.Core.Hosting;
using Best.Core.Tenancy;

namespace Best.Data;

/// <summary>
/// Backup and restore of the system-module databases, in the JobResponsibility
/// manner: the backup is one zip archive holding a native <c>.bak</c> per
/// database <em>on the SQL Server instance</em>, named by bare database name
/// (the file path is what's derived, never the filename). Restore puts each
/// database in single-user mode, runs <c>RESTORE DATABASE … WITH REPLACE</c>
/// and sets it back to multi-user.
///
/// One exception, deliberately loud: SQL Server Express runs as a virtual
/// service account with no rights beyond the instance's own data folder, so a
/// <c>.bak</c> written to <see cref="AppDataPaths.Combine"/> would fail "cannot
/// open backup device: Access is denied" — and the very first backup would
/// fail even on a fresh install. The directory is ACL'd once for that account
/// (unless the instance is LocalDB, see <see cref="GrantsSqlExpressFolderAccess"/>);
/// any other instance must already be able to reach it.
///
/// The list shown is read from the backup directory itself rather than from
/// <c>msdb.dbo.backupset</c> (which JobResponsibility uses): the host switches
/// between SQL Server Express (service account used to read the host registry)
/// and a full/LocalDB local fallback (logged-on user), and <c>msdb</c> is owned
/// per SQL login — the Express account can't see rows the LocalDB account
/// wrote, and vice versa. Going through the directory makes both hosts show
/// the same archives.
///
/// The module set to back up lives in <see cref="ModuleDatabases"/>:
/// Contracting always, Human Resource when its backend is registered.
///
/// Under tenancy every entry point refuses with <see cref="NotUnderTenancy"/>
/// and the monthly backup is skipped.
/// </summary>
public class DatabaseBackupService
{
    /// <summary>Where the backup archives are kept.</summary>
    private static readonly string BackupDirectory = AppDataPaths.Combine("Best", "Backups");
    /// <summary>
    /// Null when no Human Resource backend is registered; ModuleDatabases then yields Contracting
    /// alone.
    /// </summary>
    private readonly IDbContextFactory<ContractingDbContext> contractingDbFactory;
    private readonly IDbContextFactory<HumanResourceDbContext> humanResourceDbFactory;
    private readonly int retentionYears;
    private readonly bool tenancy;

    /// <summary>Shown by every entry point under tenancy.</summary>
    public const string NotUnderTenancy =
        "Backup and restore of the whole database are done by the hosting company on this site - they hold every company's data.";

    /// <summary>False under tenancy: a <c>.bak</c> names SQL Server instances
    /// and paths, and one database-level backup would carry every tenant's
    /// rows. The entry points refuse with the same text.</summary>
    public bool IsAvailable => !tenancy;

    private void EnsureAvailable()
    {
        if (tenancy) throw new InvalidOperationException(NotUnderTenancy);
    }

    /// <summary>
    /// Per instance, not static, so each new service instance re-checks the ACL against the
    /// instance in use at that time.
    /// </summary>
    private bool directoryEnsured;

    public DatabaseBackupService(IDbContextFactory<ContractingDbContext> contractingDbFactory, IServiceProvider services)
    {
        this.contractingDbFactory = contractingDbFactory;
        // Read once at construction, so a changed retention setting applies only to service
        // instances created afterwards.
        retentionYears = BackupRetention.Years(services.GetService<Microsoft.Extensions.Configuration.IConfiguration>());
        tenancy = services.GetService<TenancyOptions>()?.Enabled ?? false;
        humanResourceDbFactory = services.GetService<IDbContextFactory<HumanResourceDbContext>>();
    }

    /// <summary>
    /// Databases listed below are those each *own* backend's connection names.
    /// Tenant data splits across two connections (HR's AppUsers context and
    /// Contracting's one context), so callers deliberately back up each
    /// distinct database once rather than assuming a strict module-to-database
    /// mapping.
    /// </summary>
    private IEnumerable<(string DisplayName, Func<Task<(string DatabaseName, string ConnectionString)>> Resolve)> ModuleDatabases()
    {
        // Each entry resolves lazily, so a failing connection lookup is caught inside that entry's
        // own try rather than breaking the loop.
        yield return ("Contracting", () => GetConnectionInfoAsync(contractingDbFactory));
        if (humanResourceDbFactory is not null)
            yield return ("Human Resource", () => GetConnectionInfoAsync(humanResourceDbFactory));
    }

    private static async Task<(string DatabaseName, string ConnectionString)> GetConnectionInfoAsync<TContext>(IDbContextFactory<TContext> factory)
        where TContext : DbContext
    {
        // A context is created only to read its connection string; it is disposed before anything
        // connects.
        await using var context = await factory.CreateDbContextAsync();
        string connectionString = context.Database.GetConnectionString()
            ?? throw new InvalidOperationException("No connection string is configured.");
        var builder = new SqlConnectionStringBuilder(connectionString);
        string databaseName = builder.InitialCatalog;
        // BACKUP, RESTORE and ALTER DATABASE must run from another database; connected to the
        // target itself, SINGLE_USER and RESTORE would block on this very session.
        builder.InitialCatalog = "master";
        return (databaseName, builder.ConnectionString);
    }

    /// <summary>
    /// Creates the backup directory and, once per instance of this service,
    /// grants the SQL Server Express service account modify rights on it —
    /// unless the instance in use is LocalDB (see
    /// <see cref="GrantsSqlExpressFolderAccess"/>).
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void EnsureBackupDirectory()
    {
        // Set only after the create and the grant attempt, so an exception from CreateDirectory
        // leaves it false and the next call tries again.
        if (directoryEnsured) return;
        Directory.CreateDirectory(BackupDirectory);

        // A null data source (an unreadable connection string) is passed on as it stands; whether
        // that counts as LocalDB is decided by IsLocalDb.
        if (!GrantsSqlExpressFolderAccess(DataSourceInUse()))
        {
            directoryEnsured = true;
            return;
        }

        try
        {
            var info = new DirectoryInfo(BackupDirectory);
            DirectorySecurity security = info.GetAccessControl();
            // Only the default SQLEXPRESS instance's service account is granted; a named instance
            // under another service name gets no grant here.
            var account = new NTAccount("NT SERVICE\\MSSQL$SQLEXPRESS");
            // Inheritance flags make the .bak files SQL Server creates in the scratch subfolders
            // inherit the grant.
            security.AddAccessRule(new FileSystemAccessRule(account,
                FileSystemRights.Modify | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        catch
        {
            // Best effort: an admin-managed directory (locked down deliberately)
            // or a service account that doesn't resolve shouldn't stop the app
            // from starting — backups to that path will still fail with a clear
            // native error from SQL Server if the ACL really is wrong.
        }
        directoryEnsured = true;
    }

    /// <summary>
    /// Whether the SQL Server Express service account should be granted rights
    /// on <see cref="BackupDirectory"/>: not for LocalDB, which runs as the
    /// logged-on user. See <see cref="InstallSqlServer.IsLocalDb"/>.
    /// </summary>
    public static bool GrantsSqlExpressFolderAccess(string dataSource)
        => !InstallSqlServer.IsLocalDb(dataSource);

    /// <summary>
    /// The instance the Contracting context connects to, or null when it
    /// can't be read. Read per call, not cached: the application can switch
    /// between SQL Express and the LocalDB fallback within a single process
    /// lifetime, and a cached value would keep applying the *previous*
    /// instance's grant to a path it may not need.
    /// </summary>
    private string DataSourceInUse()
    {
        try
        {
            using var context = contractingDbFactory.CreateDbContext();
            return new SqlConnectionStringBuilder(context.Database.GetConnectionString()).DataSource;
        }
        catch { return null; }
    }

    public Task<List<DatabaseBackupInfo>> ListBackupsAsync()
    {
        EnsureAvailable();
        EnsureBackupDirectory();

        List<DatabaseBackupInfo> backups = Directory.GetFiles(BackupDirectory, "*.zip")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f =>
            {
                // The date is taken from the file name when it can be parsed, otherwise from the
                // write time, so a copied or re-uploaded archive keeps its original age.
                DateTime takenOn = BackupRetention.TakenOn(f.Name, f.LastWriteTime);
                return new DatabaseBackupInfo
                {
                    FileName = f.Name,
                    SizeBytes = f.Length,
                    LastModified = f.LastWriteTime,
                    TakenOn = takenOn,
                    KeepUntil = BackupRetention.KeepUntil(takenOn, retentionYears),
                    MayBeDeleted = BackupRetention.MayBeDeleted(takenOn, retentionYears, DateTime.Now)
                };
            })
            .ToList();
        return Task.FromResult(backups);
    }

    /// <summary>
    /// Takes the month's scheduled backup if it hasn't been taken yet. Safe to
    /// call often: a backup already on file for the current month makes this a
    /// no-op, as does tenancy.
    /// </summary>
    public async Task EnsureMonthlyBackupAsync()
    {
        if (tenancy) return;
        List<DatabaseBackupInfo> existing = await ListBackupsAsync();
        DateTime now = DateTime.Now;
        // Goes by write time, not TakenOn, so an archive uploaded this month also counts as this
        // month's backup.
        bool hasThisMonths = existing.Any(b => b.LastModified.Year == now.Year && b.LastModified.Month == now.Month);
        if (!hasThisMonths)
            await CreateBackupAsync();
    }

    /// <summary>
    /// Single-user mode is avoided on purpose: disconnecting everyone (the
    /// working system *and* another instance of this application) just to
    /// back up risks leaving the database stuck in single-user mode if the
    /// process dies mid-way — plain <c>BACKUP DATABASE</c> reads a consistent
    /// point-in-time image without it. Real backup activity still shows up
    /// in <c>msdb.dbo.backupset</c>, which JobResponsibility's restore flow
    /// relies on.
    /// </summary>
    /// <summary>
    /// Returns the archive's file name plus what happened per database. A
    /// per-database failure no longer aborts the run, so the archive is
    /// produced from whatever <em>did</em> succeed and a database failing (for
    /// example, one whose lock is held by a process we must not stop) costs
    /// only that one database rather than the whole backup.
    /// </summary>
    public async Task<(string FileName, List<DatabaseOperationResult> Results)> CreateBackupAsync()
    {
        EnsureAvailable();
        EnsureBackupDirectory();

        // Staging runs *beside* the finished archives rather than under
        // %TEMP%: SQL Server writes each .bak itself (it does not run as the
        // web application), and a user-profile temp folder is neither
        // guaranteed to be reachable by it nor reliably granted to its
        // service account — both are what produced "cannot open backup
        // device: Access is denied". The instance must be able to reach this
        // path, exactly as it already can to the device it backs up to.
        string scratchDirectory = Path.Combine(BackupDirectory, $"_scratch_{Guid.NewGuid():N}");
        // A fresh GUID folder per run, so concurrent backups and restores never share or delete
        // each other's staging files.
        Directory.CreateDirectory(scratchDirectory);

        var results = new List<DatabaseOperationResult>();
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (displayName, resolve) in ModuleDatabases())
            {
                try
                {
                    (string databaseName, string connectionString) = await resolve();
                    // Two modules on one database would otherwise back it up twice into the same
                    // .bak; the second is skipped and gets no result entry.
                    if (!done.Add(databaseName)) continue;

                    await using var connection = new SqlConnection(connectionString);
                    await connection.OpenAsync();

                    string backupFilePath = Path.Combine(scratchDirectory, $"{databaseName}.bak");
                    // The database name cannot be a parameter in BACKUP, so it is bracket-quoted;
                    // the path is a parameter.
                    await using var command = new SqlCommand($"BACKUP DATABASE {QuoteName(databaseName)} TO DISK = @path WITH INIT;", connection);
                    // Seconds; the 30-second default is too short for a large database.
                    command.CommandTimeout = 300;
                    command.Parameters.AddWithValue("@path", backupFilePath);
                    await command.ExecuteNonQueryAsync();
                    results.Add(new DatabaseOperationResult(databaseName, true));
                }
                catch (Exception ex) { results.Add(new DatabaseOperationResult(displayName, false, ex.Message)); }
            }

            // When every database failed, no archive is written, so nothing counts as this
            // month's backup and the error reaches the caller.
            if (!results.Any(r => r.Success))
                throw new InvalidOperationException(
                    $"No database could be backed up ({string.Join("; ", results.Select(r => $"{r.DatabaseName}: {r.ErrorMessage}"))}); no backup archive was written.");

            string fileName = $"Backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
            string archivePath = Path.Combine(BackupDirectory, fileName);
            ZipFile.CreateFromDirectory(scratchDirectory, archivePath, CompressionLevel.Optimal, includeBaseDirectory: false);
            return (fileName, results);
        }
        finally
        {
            // Removes the .bak files whether or not the zip succeeded; only the archive is kept.
            Directory.Delete(scratchDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Saves an uploaded archive into the (managed) backup directory so it can
    /// be restored or downloaded without needing a path the SQL Server service
    /// account can also read.
    /// </summary>
    public async Task SaveUploadedBackupAsync(string fileName, Stream content)
    {
        EnsureAvailable();
        EnsureBackupDirectory();
        // Path.GetFileName drops any directory part, so "..\\x.zip" lands as x.zip in the backup
        // directory.
        string destinationPath = Path.Combine(BackupDirectory, SanitizeFileName(fileName));
        // File.Create overwrites an existing archive of the same name without checking its
        // retention.
        await using FileStream fileStream = File.Create(destinationPath);
        await content.CopyToAsync(fileStream);
    }

    /// <summary>
    /// Extracts the chosen backup archive (a zip produced by
    /// <see cref="CreateBackupAsync"/>) into a scratch directory beside the
    /// archives, then restores each module database from the matching
    /// <c>&lt;DatabaseName&gt;.bak</c> file found inside.
    /// </summary>
    public async Task<List<DatabaseOperationResult>> RestoreBackupAsync(string fileName)
    {
        EnsureAvailable();
        EnsureBackupDirectory();
        string archivePath = Path.Combine(BackupDirectory, SanitizeFileName(fileName));
        if (!File.Exists(archivePath))
            throw new FileNotFoundException("Backup file not found.", archivePath);

        // See CreateBackupAsync for why this lives beside the archives and not in %TEMP%.
        string scratchDirectory = Path.Combine(BackupDirectory, $"_scratch_{Guid.NewGuid():N}");
        Directory.CreateDirectory(scratchDirectory);
        var results = new List<DatabaseOperationResult>();

        try
        {
            ZipFile.ExtractToDirectory(archivePath, scratchDirectory);
            // Keyed on the bare file name, matching the name CreateBackupAsync gives each .bak; a
            // duplicate name differing only in case would make ToDictionary throw.
            var bakFilesByDatabaseName = Directory.GetFiles(scratchDirectory, "*.bak")
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => f, StringComparer.OrdinalIgnoreCase);

            var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (displayName, resolve) in ModuleDatabases())
            {
                try
                {
                    (string databaseName, string connectionString) = await resolve();
                    // Restores each distinct database once, in step with the skip in
                    // CreateBackupAsync.
                    if (!restored.Add(databaseName)) continue;

                    if (!bakFilesByDatabaseName.TryGetValue(databaseName, out string bakPath))
                    {
                        results.Add(new DatabaseOperationResult(databaseName, false, "Not present in this backup archive."));
                        continue;
                    }

                    await using var connection = new SqlConnection(connectionString);
                    await connection.OpenAsync();

                    // ROLLBACK IMMEDIATE ends other sessions' open transactions at once, because
                    // RESTORE WITH REPLACE needs exclusive use of the database.
                    await using (var singleUser = new SqlCommand($"ALTER DATABASE {QuoteName(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", connection))
                        await singleUser.ExecuteNonQueryAsync();

                    try
                    {
                        await using var restore = new SqlCommand($"RESTORE DATABASE {QuoteName(databaseName)} FROM DISK = @path WITH REPLACE;", connection);
                        restore.CommandTimeout = 300;
                        restore.Parameters.AddWithValue("@path", bakPath);
                        await restore.ExecuteNonQueryAsync();
                    }
                    finally
                    {
                        await using var multiUser = new SqlCommand($"ALTER DATABASE {QuoteName(databaseName)} SET MULTI_USER;", connection);
                        // If this call itself throws, the database stays in single-user mode and
                        // the error is recorded for that database.
                        await multiUser.ExecuteNonQueryAsync(); // runs even when the restore above throws
                    }

                    results.Add(new DatabaseOperationResult(databaseName, true));
                }
                catch (Exception ex) { results.Add(new DatabaseOperationResult(displayName, false, ex.Message)); }
            }
        }
        finally
        {
            Directory.Delete(scratchDirectory, recursive: true);
        }

        return results;
    }

    public Task<(byte[] Content, string ContentType)> ReadBackupFileAsync(string fileName)
    {
        EnsureAvailable();
        EnsureBackupDirectory();
        string filePath = Path.Combine(BackupDirectory, SanitizeFileName(fileName));
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Backup file not found.", filePath);
        return ReadAllAsync(filePath);
    }

    internal static async Task<(byte[] Content, string ContentType)> ReadAllAsync(string path)
    {
        byte[] content = await File.ReadAllBytesAsync(path);
        return (content, "application/octet-stream");
    }

    public Task DeleteBackupAsync(string fileName)
    {
        EnsureAvailable();
        EnsureBackupDirectory();
        string filePath = Path.Combine(BackupDirectory, SanitizeFileName(fileName));
        if (File.Exists(filePath))
        {
            // The same TakenOn rule as the listing, so the delete check agrees with the shown
            // MayBeDeleted flag.
            DateTime takenOn = BackupRetention.TakenOn(Path.GetFileName(filePath), File.GetLastWriteTime(filePath));
            if (!BackupRetention.MayBeDeleted(takenOn, retentionYears, DateTime.Now))
                throw new InvalidOperationException(
                    $"This backup is kept until {BackupRetention.KeepUntil(takenOn, retentionYears):dd-MMM-yyyy} ({retentionYears}-year retention) and cannot be deleted before then.");
            File.Delete(filePath);
        }
        // A name that does not exist is not an error.
        return Task.CompletedTask;
    }

    private static string SanitizeFileName(string fileName) => Path.GetFileName(fileName);

    /// <summary>
    /// Doubling "]" keeps a name containing a bracket inside a single bracketed identifier.
    /// </summary>
    private static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";
}
