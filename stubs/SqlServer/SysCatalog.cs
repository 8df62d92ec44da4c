// Stand-in for SQL Server's catalog views sys.tables and sys.schemas, answered from SQLite's own
// catalog (sqlite_master). A table "schema.Name" is table Name of that schema; a plain name is in
// dbo. schema_id is the schema's name, so the views join on it as SQL Server's do. SQLite's own
// tables and the SQLite migrations lock table (SQL Server takes an application lock instead) are
// not user tables and are left out. A schema shows once a table is in it.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Best.Stubs.SqlServer;

internal static partial class SysCatalog
{
    private const string Tables =
        "(SELECT \"rowid\" AS object_id,"
        + " CASE WHEN instr(name, '.') > 0 THEN substr(name, instr(name, '.') + 1) ELSE name END AS name,"
        + " CASE WHEN instr(name, '.') > 0 THEN substr(name, 1, instr(name, '.') - 1) ELSE 'dbo' END AS schema_id,"
        + " 0 AS is_ms_shipped, 'U' AS type"
        + " FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND name <> '__EFMigrationsLock')";

    private const string Schemas = "(SELECT 'dbo' AS schema_id, 'dbo' AS name UNION SELECT schema_id, schema_id FROM " + Tables + ")";

    [GeneratedRegex(@"\bsys\.(?<view>tables|schemas)\b", RegexOptions.IgnoreCase)]
    private static partial Regex View();

    /// <summary>The statement with each catalog view it reads put as a SQLite subquery.</summary>
    public static string Rewrite(string sql)
        => sql.Contains("sys.", StringComparison.OrdinalIgnoreCase)
            ? View().Replace(sql, m => m.Groups["view"].Value.Equals("tables", StringComparison.OrdinalIgnoreCase) ? Tables : Schemas)
            : sql;
}

/// <summary>Puts the catalog views into every command EF runs on a stand-in database.</summary>
internal sealed class SysCatalogInterceptor : DbCommandInterceptor
{
    public static readonly SysCatalogInterceptor Instance = new();

    public override DbCommand CommandInitialized(CommandEndEventData eventData, DbCommand result)
    {
        result.CommandText = SysCatalog.Rewrite(result.CommandText);
        return result;
    }
}
