using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Contracting.Data;

/// <summary>
/// Design-time DbContext factory for ContractingDbContext, used by EF design-time
/// tooling such as `dotnet ef migrations`. Uses the SQL Server provider.
/// </summary>
public sealed class ContractingDesignTimeFactory : IDesignTimeDbContextFactory<ContractingDbContext>
{
    /// <summary>
    /// This connection string is used only by the design-time tools. It relies on Windows
    /// authentication and accepts the server certificate without validating it.
    /// </summary>
    private const string DesignTimeConnectionString =
        "Server=.\\SQLEXPRESS;Database=TaltaNex_Contracting_DesignTimeOnly;" +
        "Trusted_Connection=True;TrustServerCertificate=True;";

    /// <summary>
    /// The args are ignored, so the tools always target the fixed database above.
    /// </summary>
    public ContractingDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<ContractingDbContext>()
            .UseSqlServer(DesignTimeConnectionString)
            .Options;

        // The context is created directly with no module services, so the lock and cache hooks run
        // only if a save happens.
        return new ContractingDbContext(options);
    }
}
