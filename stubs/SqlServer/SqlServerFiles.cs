// Stand-in for the SQL Server instance itself: where each database lives. Every database name
// (Initial Catalog / Database in a SQL Server connection string) is one SQLite file,
// "<name>.sqlite", in the folder the BEST_SQLITE_FOLDER environment variable names (the working
// folder when it is not set). A schema of that database is a name prefix: table "Vouchers" in
// schema "acct" is the SQLite table "acct.Vouchers"; "dbo" is the plain name.
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace Best.Stubs.SqlServer;

internal static class SqlServerFiles
{
    /// <summary>The one setting: the folder holding the database files.</summary>
    public const string FolderVariable = "BEST_SQLITE_FOLDER";

    /// <summary>SQL Server's default schema: its tables keep their plain names.</summary>
    public const string DefaultSchema = "dbo";

    /// <summary>Read on every use, so a changed setting applies to the next connection.</summary>
    public static string Folder
        => Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Directory.GetCurrentDirectory();

    /// <summary>The database a SQL Server connection string names; "master" when it names none, as SQL Server would.</summary>
    public static string DatabaseOf(string? connectionString)
        => new SqlConnectionStringBuilder(connectionString).InitialCatalog is { Length: > 0 } name ? name : "master";

    public static string PathOf(string database)
    {
        var file = string.Concat(database.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? '_' : c));
        return Path.Combine(Folder, file + ".sqlite");
    }

    /// <summary>
    /// The SQLite connection string for a database. Without <paramref name="create"/> a missing
    /// file is an error, as a missing database is on SQL Server; only creating a database makes one.
    /// </summary>
    public static string SqliteConnectionString(string database, bool create = false, bool pooling = true)
        => new SqliteConnectionStringBuilder
        {
            DataSource = PathOf(database),
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = pooling
        }.ToString();

    /// <summary>The SQLite name of a schema-qualified object.</summary>
    public static string Qualified(string name, string? schema)
        => string.IsNullOrEmpty(schema) || string.Equals(schema, DefaultSchema, StringComparison.OrdinalIgnoreCase)
            ? name
            : schema + "." + name;

    /// <summary>Removes the database's file and the journal files SQLite keeps beside it.</summary>
    public static void Delete(string database)
    {
        SqliteConnection.ClearAllPools();
        var path = PathOf(database);
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
            File.Delete(file);
    }
}
