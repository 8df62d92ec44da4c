using Best.Core.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Data;

/// <summary>
/// The core tables every application shares: the sign-in users and their roles, the installed
/// modules and each user's preferences. An application's own context derives from it.
/// </summary>
public class CoreDbContext : IdentityDbContext<ApplicationUser>
{
    protected CoreDbContext(DbContextOptions options) : base(options) { }

    public DbSet<Module> Modules => Set<Module>();

    public DbSet<UserPreference> UserPreferences => Set<UserPreference>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<Module>().HasIndex(m => m.Key).IsUnique();
    }
}
