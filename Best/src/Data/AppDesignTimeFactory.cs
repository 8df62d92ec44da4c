using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Best.Data;

/// <summary>Design-time: the app's core migrations are made against the stand-in server.</summary>
internal sealed class AppDesignTimeFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlServer("Server=.;Database=best_core;Trusted_Connection=True").Options);
}
