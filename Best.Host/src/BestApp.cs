using Best.Core.Branding;
using Best.Core.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Best.Host;

/// <summary>
/// Creates the host builder for a branded build of the application.
/// </summary>
public static class BestApp
{
    /// <summary>
    /// Builds the host. The <paramref name="branding"/> identifies the build: its data folder, legacy data
    /// folder and database prefixes.
    /// </summary>
    public static BestAppBuilder Create(string[] args, AppBranding branding)
    {
        // Runs first because it moves files the host reads.
        if (!string.IsNullOrEmpty(branding.LegacyDataFolder))
            LegacyDataMigration.Run(branding.DataFolderName, branding.LegacyDataFolder);

        // CreateBuilder reads configuration files here, so the legacy migration above must already
        // have moved anything the host reads.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,

            // Explicit, so the content root is the build's folder rather than the working directory.
            ContentRootPath = AppContext.BaseDirectory
        });

        // Settings kept beside the data rather than inside the install folder.
        ProtectedSettings.Apply(builder.Configuration, AppDataPaths.Root(branding.DataFolderName));

        // So an install against a remote SQL Server actually uses it. Skipped for a development run
        // and under IIS.
        SqlServerRewrite sqlServer = SqlServerRewrite.None;
        // Runs after protected settings are applied to the same configuration. When skipped, the
        // builder receives SqlServerRewrite.None.
        if (!builder.Environment.IsDevelopment() && !IisHosting.IsActive)
            sqlServer = InstallDetails.LoadDefault(branding.DataFolderName)
                                      .ApplySqlServer(builder.Configuration);

        // Runs only on a real install: a development run connects to whatever database the developer set up.
        DatabaseNameFallback databaseNames = DatabaseNameFallback.None;
        // Both prefixes must be non-empty; if either is null or empty, no mapping happens. Unlike
        // the SQL Server step, this one also runs under IIS.
        if (!builder.Environment.IsDevelopment() && branding.DatabasePrefix is { Length: > 0 } prefix && branding.LegacyDatabasePrefix is { Length: > 0 } legacyPrefix)
            databaseNames = LegacyDatabaseNames.Apply(builder.Configuration, prefix, legacyPrefix, branding.DataFolderName);

        // Both results go to the builder, and each is None when its step was skipped.
        return new BestAppBuilder(builder, branding)
        {
            SqlServer = sqlServer,
            DatabaseNames = databaseNames
        };
    }
}
