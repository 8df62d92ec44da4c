// Stand-in for Microsoft.Data.SqlClient's SqlCommand: runs a statement on the stand-in SQL Server.
// The server statements Best issues are done on the database files:
// - BACKUP DATABASE [name] TO DISK = @path   copies the database's file to path (a consistent
//   copy through SQLite's backup, taken while others keep working), replacing what is there;
// - RESTORE DATABASE [name] FROM DISK = @path copies that file back over the database (made when
//   missing), as WITH REPLACE does;
// - ALTER DATABASE [name] SET SINGLE_USER | MULTI_USER: SINGLE_USER ends the pooled idle sessions.
// Any other statement runs on the connection's database, with sys.tables / sys.schemas answered
// from SQLite's catalog. SQLite failures come out as SqlException.
using System.Text.RegularExpressions;
using Best.Stubs.SqlServer;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed partial class SqlCommand(string cmdText, SqlConnection connection) : IDisposable, IAsyncDisposable
{
    private const string Name = @"(?<db>\[(?:[^\]]|\]\])+\]|[^\s;\[]+)";
    private const string Disk = @"DISK\s*=\s*(?<path>@\w+|N?'(?:[^']|'')*')";

    [GeneratedRegex(@"^\s*BACKUP\s+DATABASE\s+" + Name + @"\s+TO\s+" + Disk, RegexOptions.IgnoreCase)]
    private static partial Regex Backup();

    [GeneratedRegex(@"^\s*RESTORE\s+DATABASE\s+" + Name + @"\s+FROM\s+" + Disk, RegexOptions.IgnoreCase)]
    private static partial Regex Restore();

    [GeneratedRegex(@"^\s*ALTER\s+DATABASE\s+" + Name + @"\s+SET\s+(?<mode>SINGLE_USER|MULTI_USER)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SetUserMode();

    /// <summary>Seconds a statement may wait on a locked database.</summary>
    public int CommandTimeout { get; set; } = 30;

    public SqlParameterCollection Parameters { get; } = new();

    public Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!connection.IsOpen)
            throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection. The connection's current state is closed.");
        try
        {
            if (Backup().Match(cmdText) is { Success: true } backup)
                return Task.FromResult(BackupDatabase(DatabaseName(backup), PathOf(backup)));
            if (Restore().Match(cmdText) is { Success: true } restore)
                return Task.FromResult(RestoreDatabase(DatabaseName(restore), PathOf(restore)));
            if (SetUserMode().Match(cmdText) is { Success: true } mode)
                return Task.FromResult(SetUserModeOf(DatabaseName(mode), mode.Groups["mode"].Value));
            return Task.FromResult(Run());
        }
        catch (SqliteException exception)
        {
            throw SqlException.From(exception);
        }
    }

    private static string DatabaseName(Match match)
    {
        var name = match.Groups["db"].Value;
        return name.StartsWith('[') ? name[1..^1].Replace("]]", "]") : name;
    }

    private string PathOf(Match match)
    {
        var path = match.Groups["path"].Value;
        if (path.StartsWith('@'))
            return Parameters.Value(path) as string
                ?? throw new SqlException($"Must declare the scalar variable \"{path}\".", 137);
        return path.TrimStart('N', 'n')[1..^1].Replace("''", "'");
    }

    private static void MustExist(string database, string message, int number)
    {
        if (!File.Exists(SqlServerFiles.PathOf(database)))
            throw new SqlException(message, number);
    }

    private int BackupDatabase(string database, string path)
    {
        MustExist(database, $"Database '{database}' does not exist. Make sure that the name is entered correctly.", 911);
        if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
            throw new SqlException($"Cannot open backup device '{path}'. Operating system error 3(The system cannot find the path specified.).", 3201);
        File.Delete(path);
        using var source = new SqliteConnection(SqlServerFiles.SqliteConnectionString(database, pooling: false));
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        source.Open();
        target.Open();
        source.BackupDatabase(target);
        // The copy is one self-contained file, whatever journal the database keeps.
        using var journal = target.CreateCommand();
        journal.CommandText = "PRAGMA journal_mode = DELETE;";
        journal.ExecuteNonQuery();
        return -1;
    }

    private int RestoreDatabase(string database, string path)
    {
        if (!File.Exists(path))
            throw new SqlException($"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).", 3201);
        using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        using var target = new SqliteConnection(SqlServerFiles.SqliteConnectionString(database, create: true, pooling: false));
        source.Open();
        target.Open();
        source.BackupDatabase(target);
        return -1;
    }

    private static int SetUserModeOf(string database, string mode)
    {
        MustExist(database, $"User does not have permission to alter database '{database}', the database does not exist, or the database is not in a state that allows access checks.", 5011);
        // ROLLBACK IMMEDIATE: the other sessions' idle connections are closed.
        if (mode.Equals("SINGLE_USER", StringComparison.OrdinalIgnoreCase))
            SqliteConnection.ClearAllPools();
        return -1;
    }

    private int Run()
    {
        using var command = connection.Sqlite().CreateCommand();
        command.CommandText = SysCatalog.Rewrite(cmdText);
        command.CommandTimeout = CommandTimeout;
        foreach (var (name, value) in Parameters.All)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    public void Dispose() { }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Stand-in for Microsoft.Data.SqlClient's SqlParameterCollection: the values a command's @names take.</summary>
public sealed class SqlParameterCollection
{
    private readonly Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);

    public void AddWithValue(string parameterName, object? value)
        => values[parameterName.StartsWith('@') ? parameterName : "@" + parameterName] = value;

    internal object? Value(string parameterName) => values.GetValueOrDefault(parameterName);

    internal IEnumerable<(string Name, object? Value)> All => values.Select(pair => (pair.Key, pair.Value));
}
