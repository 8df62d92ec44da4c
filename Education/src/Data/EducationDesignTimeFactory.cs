/*
 * Builds an EducationDbContext for Entity Framework Core design-time tools, such as migrations,
 * configured for SQL Server with a fixed connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Education.Data;

public sealed class EducationDesignTimeFactory : IDesignTimeDbContextFactory<EducationDbContext>
{
    public EducationDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<EducationDbContext> optionsBuilder = new();
        // The args parameter is unused, so every call gets the same SQL Server connection.
        optionsBuilder.UseSqlServer(
            "Server=.\\SQLEXPRESS;Database=Best_Education_DesignTimeOnly;Trusted_Connection=True;TrustServerCertificate=True;");

        return new EducationDbContext(optionsBuilder.Options);
    }
}
