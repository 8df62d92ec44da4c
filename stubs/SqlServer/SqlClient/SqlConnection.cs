// Stand-in for Microsoft.Data.SqlClient's SqlConnection: a session with the stand-in SQL Server
// on the database the connection string names. Opening it needs that database's SQLite file
// (SQL Server error 4060 otherwise); "master", the server's own database, is always there.
using Best.Stubs.SqlServer;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection(string connectionString) : IDisposable, IAsyncDisposable
{
    private SqliteConnection? sqlite;

    internal string Database { get; } = SqlServerFiles.DatabaseOf(connectionString);

    internal bool IsOpen { get; private set; }

    internal static bool IsMaster(string database) => database.Equals("master", StringComparison.OrdinalIgnoreCase);

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsMaster(Database) && !File.Exists(SqlServerFiles.PathOf(Database)))
            throw new SqlException($"Cannot open database \"{Database}\" requested by the login. The login failed.", 4060);
        IsOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>The SQLite session statements other than the server's own run in; master has no tables of its own here.</summary>
    internal SqliteConnection Sqlite()
    {
        if (sqlite is null)
        {
            sqlite = new SqliteConnection(IsMaster(Database) ? "Data Source=:memory:" : SqlServerFiles.SqliteConnectionString(Database));
            sqlite.Open();
        }
        return sqlite;
    }

    public void Dispose()
    {
        sqlite?.Dispose();
        IsOpen = false;
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
