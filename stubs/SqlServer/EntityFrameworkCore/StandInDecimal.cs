// Stand-in for SQL Server's decimal(p, s) columns: a decimal property gets that column type, as on
// SQL Server, so SQLite stores its values as numbers (NUMERIC affinity) rather than as text, and
// SQL written for SQL Server that compares them with numbers (a CHECK constraint such as
// "[Debit] >= 0") compares numbers. Values are read and written as EF's SQLite provider does.
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Best.Stubs.SqlServer;

internal sealed class StandInTypeMappingSource(
    TypeMappingSourceDependencies dependencies,
    RelationalTypeMappingSourceDependencies relationalDependencies)
    : SqliteTypeMappingSource(dependencies, relationalDependencies)
{
    protected override RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
        => mappingInfo.ClrType == typeof(decimal)
            ? new SqliteDecimalTypeMapping(mappingInfo.StoreTypeName ?? $"decimal({mappingInfo.Precision ?? 18},{mappingInfo.Scale ?? 2})")
            : base.FindMapping(mappingInfo);
}
