using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Tenancy;

/// <summary>A tenant as the registry keeps it: its code (which names its schemas), name and web address.</summary>
public class Tenant
{
    public int Id { get; set; }

    [Required, StringLength(40)]
    public string Code { get; set; } = string.Empty;

    [Required, StringLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The host name the tenant's users reach it at.</summary>
    [Required, StringLength(253)]
    public string Host { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public DateTime CreatedUtc { get; set; }
}

/// <summary>The tenancy registry: every tenant of a server that keeps many, in a database of its own.</summary>
public class TenancyDbContext(DbContextOptions<TenancyDbContext> options) : DbContext(options)
{
    public DbSet<Tenant> Tenants => Set<Tenant>();

    public static DbContextOptions<TenancyDbContext> Options(string connection) =>
        new DbContextOptionsBuilder<TenancyDbContext>().UseSqlServer(connection).Options;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Tenant>().HasIndex(t => t.Code).IsUnique();
        modelBuilder.Entity<Tenant>().HasIndex(t => t.Host).IsUnique();
    }
}

/// <summary>Design-time: the registry's migrations are made against the stand-in server.</summary>
internal sealed class TenancyDesignTimeFactory : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<TenancyDbContext>
{
    public TenancyDbContext CreateDbContext(string[] args) =>
        new(TenancyDbContext.Options("Server=.;Database=best_tenancy;Trusted_Connection=True"));
}
