using Best.Core.Data;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Data;

/// <summary>
/// Best's database context. Inherits every core table from
/// <see cref="CoreDbContext"/> and can add its own tables below — that way
/// Best and every future application
/// share one mapping and identical database structure.
/// </summary>
public class AppDbContext : CoreDbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call maps the shared core tables first; the module seed below relies on that
        // mapping for Module.
        base.OnModelCreating(modelBuilder);

        // Seed rows need fixed Ids, so changing or reusing Id 1 or 2 alters existing rows in a
        // migration instead of adding new ones.
        modelBuilder.Entity<Module>().HasData(
            new Module
            {
                Id = 1,
                Key = "Contracting",
                Caption = "Contracting",
                Description = "Customers, projects, estimates, purchase orders, invoices.",
                Route = "/contracting",
                IsEnabled = true,
                SortOrder = 1
            },
            new Module
            {
                Id = 2,
                Key = "HumanResource",
                Caption = "Human Resource",
                Description = "Employees, attendance, salary payments.",
                Route = "/human-resource",
                IsEnabled = true,
                SortOrder = 2
            });
    }
}
