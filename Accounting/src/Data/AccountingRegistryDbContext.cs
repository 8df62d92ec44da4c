using Accounting.Models;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Data;

/// <summary>
/// The year registry: which financial years the organisation keeps, the database each one lives
/// in, which is current, and the trail of what was done to them. The books themselves are in
/// each year's own <see cref="AccountingDbContext"/>.
/// </summary>
public class AccountingRegistryDbContext : DbContext
{
    public AccountingRegistryDbContext(DbContextOptions<AccountingRegistryDbContext> options)
        : base(options) { }

    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();
    public DbSet<YearAuditEntry> YearAudit => Set<YearAuditEntry>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // The registry sits in the module's schema when one database holds every module.
        Best.Core.Data.ModuleSchema.ApplyModuleSchema(modelBuilder, this);
    }
}
