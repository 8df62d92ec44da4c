/*
 * Lets EF Core tooling build the registry context on its own with fixed local SQL Server options,
 * for design-time work such as migrations rather than for the running application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Accounting.Data;

/// <summary>Design-time factory for dotnet ef.</summary>
public sealed class AccountingRegistryDesignTimeFactory : IDesignTimeDbContextFactory<AccountingRegistryDbContext>
{
    public AccountingRegistryDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<AccountingRegistryDbContext>()
            .UseSqlServer("Server=.\\SQLEXPRESS;Database=TaltaNex_Accounting_DesignTimeOnly;Trusted_Connection=True;TrustServerCertificate=True;")
            .Options;

        return new AccountingRegistryDbContext(options);
    }
}
