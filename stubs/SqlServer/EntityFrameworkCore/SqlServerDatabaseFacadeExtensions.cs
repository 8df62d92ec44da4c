// Stand-in for Microsoft.EntityFrameworkCore.SqlServer's IsSqlServer: true for a context set up by
// the stand-in's UseSqlServer, which does the work of SQL Server here.
using Best.Stubs.SqlServer;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDatabaseFacadeExtensions
{
    public static bool IsSqlServer(this DatabaseFacade database)
        => database.GetService<IDbContextOptions>().FindExtension<SqlServerStandInExtension>() is not null;
}
