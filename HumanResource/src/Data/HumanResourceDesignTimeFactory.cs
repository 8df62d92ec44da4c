/*
 * Supplies Entity Framework Core design-time tools, such as migrations, with a
 * HumanResourceDbContext bound to a fixed SQL Server connection.
 */
using HumanResource.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace HumanResource.Data;

public sealed class HumanResourceDesignTimeFactory : IDesignTimeDbContextFactory<HumanResourceDbContext>
{
    /// <summary>
    /// The args are ignored, and every call returns a new context.
    /// </summary>
    public HumanResourceDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<HumanResourceDbContext>();

        optionsBuilder.UseSqlServer(
            "Server=.\\SQLEXPRESS;Database=TaltaNex_HumanResource_DesignTimeOnly;Trusted_Connection=True;TrustServerCertificate=True;");

        return new HumanResourceDbContext(optionsBuilder.Options);
    }
}
