// Stand-in for Microsoft.Data.SqlClient's SqlException: an error the stand-in's SQL Server reports,
// with the SQL Server error number (Number) that fits it.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    internal SqlException(string message, int number, Exception? innerException = null)
        : base(message, innerException)
        => Number = number;

    public int Number { get; }

    /// <summary>A SQLite failure, under the SQL Server number closest to it.</summary>
    internal static SqlException From(SqliteException exception)
        => new(exception.Message, exception.SqliteErrorCode switch
        {
            14 => 4060,       // cannot open: "Cannot open database requested by the login"
            5 or 6 => 1222,   // busy, locked: "Lock request time out period exceeded"
            26 => 3241,       // not a database: "The media family on device is incorrectly formed"
            _ => 50000        // any other error
        }, exception);
}
