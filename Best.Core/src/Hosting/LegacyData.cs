using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Best.Core.Hosting;

/// <summary>Brings the data folder an older build of the product kept into this build's folder.</summary>
public static class LegacyDataMigration
{
    /// <summary>Moves the legacy folder to the data folder when only the legacy one exists.</summary>
    public static void Run(string dataFolder, string legacyFolder)
    {
        if (string.IsNullOrWhiteSpace(legacyFolder) || string.Equals(dataFolder, legacyFolder, StringComparison.OrdinalIgnoreCase)) return;
        var target = AppDataPaths.Root(dataFolder);
        var source = AppDataPaths.Root(legacyFolder);
        if (!Directory.Exists(source) || Directory.Exists(target)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(source, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left where it is: the next start tries again, and the build starts on an empty folder meanwhile.
        }
    }
}

/// <summary>
/// Keeps an install on the databases an older build named: a connection string whose database
/// carries this build's prefix is pointed at the legacy-prefixed one when only that one exists.
/// </summary>
public static class LegacyDatabaseNames
{
    public static DatabaseNameFallback Apply(IConfiguration configuration, string prefix, string legacyPrefix, string dataFolder)
    {
        var kept = new List<(string, string)>();
        try
        {
            foreach (var entry in configuration.GetSection("ConnectionStrings").GetChildren())
            {
                if (string.IsNullOrWhiteSpace(entry.Value)) continue;
                var builder = new SqlConnectionStringBuilder(entry.Value);
                var name = builder.InitialCatalog;
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || Exists(entry.Value)) continue;
                var legacy = legacyPrefix + name[prefix.Length..];
                builder.InitialCatalog = legacy;
                if (!Exists(builder.ConnectionString)) continue;
                configuration[$"ConnectionStrings:{entry.Key}"] = builder.ConnectionString;
                kept.Add((entry.Key, legacy));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Data.Common.DbException)
        {
            return new DatabaseNameFallback(kept, ex.Message);
        }
        return new DatabaseNameFallback(kept, null);
    }

    private static bool Exists(string connection)
    {
        using var probe = new DbContext(new DbContextOptionsBuilder().UseSqlServer(connection).Options);
        return probe.Database.CanConnect();
    }
}

/// <summary>Facts about the SQL Server an install uses.</summary>
public static class InstallSqlServer
{
    /// <summary>Whether the server is a LocalDB instance, which runs per user and starts on demand.</summary>
    public static bool IsLocalDb(string? dataSource) =>
        dataSource?.TrimStart().StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>Settings kept in the data folder (<c>settings.json</c>), out of the install folder an update replaces.</summary>
public static class ProtectedSettings
{
    public static void Apply(IConfigurationBuilder configuration, string dataRoot) =>
        configuration.AddJsonFile(Path.Combine(dataRoot, "settings.json"), optional: true, reloadOnChange: false);
}
