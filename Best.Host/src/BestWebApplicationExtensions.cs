using System.Reflection;
using Best.Core.Branding;
using Best.Core.Campaigns;
using Best.Core.Data;
using Best.Core.Hosting;
using Best.Core.Modules;
using Best.Licensing;
using Best.Core.Tenancy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Best.Host;

/// <summary>
/// The start-up of an app built on Best: seed the database, set the modules up and run the
/// website until it is closed.
/// </summary>
public static class BestWebApplicationExtensions
{
    /// <summary>
    /// Starts the finished application - Blazor (interactive Server rendering) on the server
    /// - on the web address it listens on.
    /// </summary>
    /// <param name="app">The application.</param>
    /// <param name="afterDatabaseReady">Work an application may need once its
    /// database has been prepared - seeding of its own tables, for example. Best's own start-up
    /// has been done by then.</param>
    public static async Task RunBestAsync(this WebApplication app,
        Func<IServiceProvider, Task>? afterDatabaseReady = null)
    {
        var hostState = app.Services.GetRequiredService<HostState>();
        var branding = app.Services.GetRequiredService<AppBranding>();
        var registry = app.Services.GetRequiredService<ModuleRegistry>();

        // The database name the host works with, and any fallback it made, goes to the log.
        var databaseNameNote = hostState.DatabaseNames.Describe();
        if (databaseNameNote is not null)
        {
            if (hostState.DatabaseNames.Problem is null)
                app.Logger.LogInformation("{Note}", databaseNameNote);
            else
                app.Logger.LogWarning("{Note}", databaseNameNote);
        }

        // OfType<string> drops whichever note is null. If both are null the result is empty, and
        // nothing is logged or written. With two notes, the result is "note1", a newline, four
        // spaces, then "note2".
        var sqlServerNote = string.Join(Environment.NewLine + "    ",
            new[] { hostState.SqlServer.Describe(), databaseNameNote }.OfType<string>());
        // Both notes are also written to sql-server.log in the log folder.
        if (sqlServerNote.Length > 0)
        {
            // Only the SQL Server note is logged here. The database name note was already logged
            // above.
            if (hostState.SqlServer.Describe() is { } sqlServerChangeNote)
            {
                if (hostState.SqlServer.Problem is null)
                    app.Logger.LogInformation("{Note}", sqlServerChangeNote);
                else
                    app.Logger.LogWarning("{Note}", sqlServerChangeNote);
            }
            try
            {
                Directory.CreateDirectory(hostState.LogDirectory);
                // The file is overwritten on each start, so it only ever holds the notes from the
                // latest run.
                File.WriteAllText(Path.Combine(hostState.LogDirectory, "sql-server.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {sqlServerNote}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The note stays in the application log either way.
            }
        }

        // On the very first run the SQL Server LocalDB instance may still be starting while Windows has
        // already started the service - so keep trying for a couple of minutes, logging a calmer note,
        // rather than failing outright.
        var localDb = InstallSqlServer.IsLocalDb(hostState.SqlServer.Server);
        // LocalDB gets 180 seconds and other servers 120. With a 10-second pause between tries,
        // that allows at most about 18 or 12 retries, fewer if each attempt itself takes time.
        var waitUntil = DateTime.UtcNow.AddSeconds(localDb ? 180 : 120);
        // Retries only happen when running as a Windows service. Anywhere else, the first failure
        // goes straight to the fatal branch below. Each pass re-runs the whole preparation from
        // the start, so every step must be safe to repeat.
        while (true)
        {
            try
            {
                var tenancy = app.Services.GetRequiredService<TenancyOptions>();
                if (tenancy.Enabled)
                {
                    // The registry lives in its own database: migrate it, then prepare the vendor
                    // tenant and every active tenant.
                    await using (var registryDb = new TenancyDbContext(TenancyDbContext.Options(tenancy.Connection)))
                        await registryDb.Database.MigrateAsync();

                    // This is set before the vendor tenant is ensured, so a tenant created during
                    // provisioning can have its schemas prepared through it. Like the per-tenant
                    // loop below, it seeds the roles and the seed accounts as a single-company start does.
                    app.Services.GetRequiredService<TenantSchemaPreparer>().Prepare = async _ =>
                    {
                        await PrepareDatabaseAsync(app, registry, branding, rolesOnly: false);
                        if (afterDatabaseReady is not null)
                        {
                            // A tenant's schemas have just been migrated: let the app seed its own
                            // tables for it at that point, too.
                            using var tenantScope = app.Services.CreateScope();
                            // A new scope for each call keeps scoped services from one tenant's
                            // seeding out of the next.
                            await afterDatabaseReady(tenantScope.ServiceProvider);
                        }
                    };

                    await app.Services.GetRequiredService<TenantProvisioningService>()
                        .EnsureVendorTenantAsync(tenancy.AdminHost, tenancy.AdminEmail,
                            app.Configuration["Identity:SeedPassword"]);

                    var directory = app.Services.GetRequiredService<TenantDirectory>();
                    // The cached directory is dropped first, so the list read next includes a
                    // vendor tenant that was just created.
                    directory.Invalidate();
                    foreach (var tenant in await directory.ActiveAsync())
                    {
                        // The tenant stays the active one only until this block is disposed.
                        // Everything that must run for this tenant has to stay inside it.
                        using (TenantContext.Use(tenant))
                        {
                            // Prepared one at a time: a tenant that cannot be prepared right now is
                            // logged, and the other tenants go on. A server that is not ready yet
                            // goes to the retry loop below.
                            try
                            {
                                // Only errors meaning "server not ready" escape this catch. They
                                // abort the tenant loop and reach the outer retry, which starts
                                // again with the registry migration and the vendor tenant.
                                await PrepareDatabaseAsync(app, registry, branding, rolesOnly: false);
                                app.Logger.LogInformation("Tenant {Tenant}: schemas migrated.", tenant.Code);
                            }
                            catch (Exception ex) when (!IsSqlServerNotReady(ex))
                            {
                                app.Logger.LogError(ex,
                                    "Tenant {Tenant}: its schemas could not be migrated - the other "
                                    + "tenants go on.", tenant.Code);
                            }
                        }
                    }
                }
                else
                {
                    await PrepareDatabaseAsync(app, registry, branding, rolesOnly: false);
                }

                // A marker for CI: migration and seeding have finished.
                if (hostState.IsCi) Console.WriteLine($"[CI] Migration + seeding done at {DateTimeOffset.UtcNow:O}");
                // The loop is left only after preparation has fully succeeded.
                break;
            }
            catch (Exception ex) when (hostState.IsWindowsService && DateTime.UtcNow < waitUntil && IsSqlServerNotReady(ex))
            {
                if (localDb)
                    app.Logger.LogWarning(ex,
                        "Waiting for LocalDB ({Server}): the local database instance is still starting "
                        + "(on the first run it is being created, which can take a minute) - trying "
                        + "again in 10 seconds.", hostState.SqlServer.Server);
                else
                    app.Logger.LogWarning(ex, "SQL Server is not ready yet - trying again in 10 seconds.");
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                // Can't reach the database or the seeding broke: there is no point carrying on -
                // being half started is worse than being stopped.
                app.Logger.LogError(ex, "Startup failed while preparing the database - the app cannot continue.");
                Console.Error.WriteLine(ex);
                // The box is shown only when someone is at the desktop to see it. Under IIS, CI or
                // a service, the log and stderr are the only outputs.
                if (OperatingSystem.IsWindows() && Environment.UserInteractive && !hostState.IsHostedByIis && !hostState.IsCi && !hostState.IsWindowsService)
                {
                    // Point at the folder that holds the full error details.
                    NativeMessageBox.Show(
                        $"{branding.Name} couldn't start - it could not prepare its database.\n\n"
                        + $"Full error details were written to:\n{hostState.LogDirectory}",
                        $"{branding.Name} - Startup Error");
                }
                // Returning here means the site is never run, and the process ends without serving
                // requests.
                return;
            }
        }

        // The licence service is optional. When it is not registered, this step is skipped.
        if (app.Services.GetService<LicenseService>() is { } license)
        {
            try
            {
                var licenseState = await license.GetStateAsync();
                // Payload is dereferenced with ! only in the licensed branch.
                if (licenseState.IsLicensed)
                    app.Logger.LogInformation("Licensed to {Customer}; machine id {MachineId}.",
                        licenseState.Payload!.Customer, licenseState.MachineId);
                else if (licenseState.Trial.IsTrial)
                    app.Logger.LogWarning(
                        "No valid license: free trial {Status} ({Progress}{Why}). Machine id {MachineId}.",
                        licenseState.Trial.Active ? "running" : "ENDED",
                        licenseState.Trial.Progress,
                        licenseState.Trial.Ended ? "; " + licenseState.Trial.EndedText : "",
                        licenseState.MachineId);
                else
                    app.Logger.LogWarning(
                        "No valid license ({Problem}). Machine id {MachineId}. License enforcement is {Enforce}.",
                        licenseState.Problem, licenseState.MachineId,
                        license.Enforce
                            ? "ON - the app is blocked until a key is activated at /license"
                            : "off");
            }
            catch (Exception ex)
            {
                app.Logger.LogWarning(ex, "The license state could not be read at start-up.");
            }
        }

        var tenancyAtStart = app.Services.GetRequiredService<TenancyOptions>();
        // The campaign notice feed is synced against the main database only, when tenancy is off.
        if (!tenancyAtStart.Enabled)
        {
            await app.Services.GetRequiredService<CampaignOfferService>().SyncNoticeAsync();
        }

        // The application's own start-up work, once the database is ready. With tenancy on it runs
        // once for every active tenant, with that tenant set as the active one; without tenancy it
        // runs exactly once.
        if (afterDatabaseReady is not null)
        {
            // With tenancy off, a single null entry makes the loop run exactly once, with no
            // tenant set. The log message then names "the site".
            var tenants = tenancyAtStart.Enabled
                ? new List<TenantInfo?>(await app.Services.GetRequiredService<TenantDirectory>().ActiveAsync())
                : new List<TenantInfo?> { null };
            foreach (var tenant in tenants)
            {
                // Like the schema migration above: one tenant's failure is logged, and the other
                // tenants and the site still go on.
                using (TenantContext.Use(tenant))
                {
                    try
                    {
                        using var scope = app.Services.CreateScope();
                        // Failures here are logged only as warnings, and the site still starts.
                        await afterDatabaseReady(scope.ServiceProvider);
                    }
                    catch (Exception ex)
                    {
                        app.Logger.LogWarning(ex,
                            "The app's start-up work after the database was ready failed for {Tenant}; "
                            + "starting anyway.", tenant?.Code ?? "the site");
                    }
                }
            }
        }

        // Open the browser once the server is up.
        if (branding.OpenBrowserOnStart && !app.Environment.IsDevelopment() && !hostState.IsHostedByIis && !hostState.IsWindowsService)
        {
            // The callback runs once the server has started, when its bound addresses are known.
            // With no address reported, no browser is opened.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                var address = app.Services.GetRequiredService<IServer>()
                    .Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
                if (address is not null)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
            });
        }

        // The first configured URL, made browsable - used to open the copy of the site that is
        // already running when the port turns out to be taken.
        var announcedUrl = (app.Configuration["urls"] ?? "http://localhost:5000")
            .Split(';')[0]
            .Replace("0.0.0.0", "localhost").Replace("+", "localhost").Replace("*", "localhost");

        try
        {
            // Run blocks until shutdown. A taken port is recognised only by the exception message
            // text, and only for interactive runs. Any other IOException still propagates.
            app.Run();
        }
        catch (IOException ex) when (!hostState.IsWindowsService && !hostState.IsHostedByIis && !hostState.IsCi && ex.Message.Contains("already in use", StringComparison.OrdinalIgnoreCase))
        {
            // The port was taken - another copy of the website is already up. Send the browser to
            // the one that is instead of erroring out.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(announcedUrl) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Gets a database ready: its schemas migrated, its module rows synced, its roles (and, when
    /// not <paramref name="rolesOnly"/>, the rest of its seed) written, lockouts released for this
    /// version and the format settings applied.
    /// </summary>
    private static async Task PrepareDatabaseAsync(WebApplication app, ModuleRegistry registry, AppBranding branding, bool rolesOnly)
    {
        using (var scope = app.Services.CreateScope())
        {
            // 1) The database updates itself when the application starts - its migration history
            //    makes that harmless on a database that is already up to date.
            var core = await scope.ServiceProvider
                .GetRequiredService<IDbContextFactory<CoreDbContext>>().CreateDbContextAsync();
            await using (core)
            {
                // Core must be migrated before SyncAsync, because the sync reads and writes the
                // Modules table.
                await core.Database.MigrateAsync();
                // Add the known module rows and bring the existing ones in step with the code.
                await ModuleRows.SyncAsync(core, registry, app.Configuration.GetValue<bool>("Demo:SeedOnStart"));
            }
            // 2) Then every module's own DbContexts.
            foreach (var module in registry.Modules)
            {
                foreach (var contextType in module.DbContextTypes)
                {
                    // Module contexts are migrated one after another, in registry order, all
                    // within the same scope.
                    await MigrateAsync(scope.ServiceProvider, contextType);
                }
            }
        }

        // Seeding presumes the core database is migrated. While the database is still being created
        // this fails fast and the caller's retry loop carries on.
        await IdentitySeeder.SeedAsync(app.Services, rolesOnly);

        // Release account lockouts once per install and again for each new version, so an account an
        // earlier build locked is not left locked through an upgrade.
        await Best.Core.Data.LockoutRelease.ReleaseOnceForVersionAsync(app.Services, branding.DataFolderName,
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0");

        // Load the app's format settings and apply them.
        using var formatScope = app.Services.CreateScope();
        // Runs last, once the database is migrated and seeded.
        await formatScope.ServiceProvider.GetRequiredService<AppFormatSettingsService>().LoadAndApplyAsync();
    }

    private static async Task MigrateAsync(IServiceProvider services, Type contextType)
    {
        // The context type is only known at run time, so its factory is looked up and called by
        // reflection.
        var contextFactoryType = typeof(IDbContextFactory<>).MakeGenericType(contextType);
        var contextFactory = services.GetRequiredService(contextFactoryType);
        // This finds the overload that takes a CancellationToken, which is why one is passed
        // explicitly.
        var createMethod = contextFactoryType.GetMethod("CreateDbContextAsync");
        var task = (Task)createMethod!.Invoke(contextFactory, new object[] { CancellationToken.None })!;
        await task;
        // The task was already awaited, so reading Result here does not block. The task's static
        // type is Task<TContext> for a type known only at run time, so the result is reached
        // through dynamic rather than a typed cast.
        var context = (DbContext)((dynamic)task).Result;
        await using (context)
        {
            await context.Database.MigrateAsync();
        }
    }

    /// <summary>
    /// Tells whether an exception is just "the database server isn't up yet" - which is what happens
    /// when the service starts before SQL Server/LocalDB does, and it's worth waiting this out rather
    /// than failing.
    /// </summary>
    private static bool IsSqlServerNotReady(Exception exception)
    {
        // SQL error numbers that mean the server or the database cannot be reached or opened yet.
        HashSet<int> transientNumbers = [-1, 2, 50, 53, 64, 233, 258, 926, 927, 945, 4060, 10054, 10060, 10061];
        // EF Core and the factories wrap the SqlException, so the whole InnerException chain is
        // walked. The first matching SqlException anywhere in the chain decides the result.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is Microsoft.Data.SqlClient.SqlException sql)
            {
                // The message check also catches LocalDB start-up failures whose error number is
                // not in the set.
                if (transientNumbers.Contains(sql.Number)
                    || sql.Message.Contains("Local Database Runtime", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }
}

/// <summary>
/// State about the way this started, shared with Best components that may run during connection setup.
/// </summary>
public sealed class HostState
{
    /// <summary>A first-run setup step that rewrote the configured SQL Server name, if any.</summary>
    public SqlServerRewrite SqlServer { get; init; } = SqlServerRewrite.None;

    /// <summary>The connection database name Best resolved, and any fallback it made.</summary>
    public DatabaseNameFallback DatabaseNames { get; init; } = DatabaseNameFallback.None;

    /// <summary>
    /// These three flags are read once, when the instance is built, and do not change afterwards.
    /// </summary>
    public bool IsHostedByIis { get; } = IisHosting.IsActive;

    public bool IsWindowsService { get; } = WindowsServiceHelpers.IsWindowsService();

    /// <summary>
    /// Any value of CI, even an empty one, counts as running under CI.
    /// </summary>
    public bool IsCi { get; } = Environment.GetEnvironmentVariable("CI") is not null;

    /// <summary>Sets the data and log folders from the app's data folder name.</summary>
    public HostState(AppBranding branding)
    {
        DataRoot = AppDataPaths.Root(branding.DataFolderName);
        // The log folder is fixed from construction, so it is usable even when the database cannot
        // be reached.
        LogDirectory = Path.Combine(DataRoot, "logs");
    }

    /// <summary>Root of the host's data files.</summary>
    public string DataRoot { get; }

    /// <summary>Where diagnostic logs live, even before database migration can succeed.</summary>
    public string LogDirectory { get; }

    /// <summary>Tells whether the site serves both HTTP and HTTPS.</summary>
    public bool ServesHttpAndHttps { get; set; }
}

/// <summary>
/// Answers <see cref="IDbContextFactory{CoreDbContext}"/> with the app's own derived context, so
/// Best's own components work against the same database as the app.
/// </summary>
internal sealed class DerivedCoreDbContextFactory<TDb>(IDbContextFactory<TDb> inner) : IDbContextFactory<CoreDbContext>
    where TDb : CoreDbContext
{
    /// <summary>
    /// The inner context is returned as its CoreDbContext base. Callers get the app's derived type.
    /// </summary>
    public CoreDbContext CreateDbContext() => inner.CreateDbContext();
    public async Task<CoreDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default) =>
        await inner.CreateDbContextAsync(cancellationToken);
}

/// <summary>Keeps the module rows aligned with the installed modules.</summary>
internal static class ModuleRows
{
    public static async Task SyncAsync(CoreDbContext context, ModuleRegistry registry, bool enableAll = false)
    {
        // All rows are loaded once and matched in memory, ignoring case. If two rows share a key,
        // only the first is updated.
        var existingRows = await context.Modules.ToListAsync();
        foreach (var module in registry.Modules)
        {
            var row = existingRows.FirstOrDefault(existing =>
                string.Equals(existing.Key, module.Key, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                // New modules start enabled whether or not enableAll is set.
                context.Modules.Add(new Core.Models.Module
                {
                    Key = module.Key,
                    Caption = module.Caption,
                    Description = module.Description,
                    Route = module.Route,
                    SortOrder = module.SortOrder,
                    IsEnabled = true
                });
                continue;
            }

            // Code owns the caption, description, route and order. Enablement stays as edited,
            // unless Demo:SeedOnStart turns every module on again.
            row.Caption = module.Caption;
            row.Description = module.Description;
            row.Route = module.Route;
            row.SortOrder = module.SortOrder;
            if (enableAll)
                row.IsEnabled = true;
        }

        // A single save covers both the inserts and the updates.
        await context.SaveChangesAsync();
    }
}
internal sealed record ClientErrorReport(
    string? Message,
    string? Source,
    int? Line,
    int? Column,
    string? Stack,
    string? Page);

/// <summary>
/// A bare Win32 message box for start-up errors. Message boxes work from any thread and before
/// any window exists.
/// </summary>
internal static class NativeMessageBox
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// MB_OK has the value 0, so OR-ing it with MB_ICONERROR just shows an error icon with an OK
    /// button.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;

    public static void Show(string text, string caption) =>
        MessageBoxW(IntPtr.Zero, text, caption, MB_OK | MB_ICONERROR);
}

/// <summary>
/// Detects whether the app is running under IIS.
/// </summary>
public static class IisHosting
{
    /// <summary>
    /// Any one of these variables being present counts as IIS, even if it is empty.
    /// </summary>
    public static bool IsActive =>
        Environment.GetEnvironmentVariable("ASPNETCORE_APPL_PATH") is not null ||
        Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") is not null ||
        Environment.GetEnvironmentVariable("APP_POOL_ID") is not null;
}
