using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Accounting.Data;

/// <summary>
/// Design-time factory so EF tooling (dotnet ef) can create the
/// Accounting module's DbContext without running the host, independent of
/// the startup project.
/// </summary>
public sealed class AccountingDesignTimeFactory : IDesignTimeDbContextFactory<AccountingDbContext>
{
    /// <summary>
    /// Used only by EF tooling; the fixed local connection lets migrations be built without the
    /// host, and it never reaches runtime.
    /// </summary>
    public AccountingDbContext CreateDbContext(string[] args)
    {
        // Options carry only the provider and connection, so the context starts with no
        // UserNameProvider and no audit user.
        var options = new DbContextOptionsBuilder<AccountingDbContext>()
            .UseSqlServer("Server=.\\SQLEXPRESS;Database=TaltaNex_Accounting_DesignTimeOnly;Trusted_Connection=True;TrustServerCertificate=True;")
            .Options;

        return new AccountingDbContext(options);
    }
}
