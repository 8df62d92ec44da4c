/*
 * Checks that the contracting migrations build the same schema as the model and seed every serial
 * key and the company profile. It also checks that each migration rolls back cleanly and that the
 * migrations work in one shared database under a module schema. The two helpers read SQLite's
 * catalogue, so the assertions look at what the database holds rather than at the model.
 */
using Best.Core.Data;
using Best.Core.Entry;
using Contracting.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Contracting.Tests;

public class SchemaTests
{
    [Fact]
    public async Task Migrations_build_exactly_the_model_with_its_seed_rows()
    {
        // migrate: false leaves the database empty so the test applies the migrations itself.
        await using var office = await Office.OpenAsync(migrate: false);
        await using var context = office.Context();
        Assert.Equal(["20260916085630_InitialCreate", "20260918093000_AddContractingDocuments"], context.Database.GetMigrations());

        await context.Database.MigrateAsync();

        // HasPendingModelChanges is false only when the latest migration snapshot matches the
        // current model.
        Assert.False(context.Database.HasPendingModelChanges());
        Assert.Empty(await context.Database.GetPendingMigrationsAsync());
        var tables = await TablesAsync(context);
        Assert.Equal(context.Model.GetEntityTypes().Select(e => e.GetTableName()!).Order(), tables.Order());
        // Every serial key needs its NumberSequences row from the migrations.
        Assert.Equal(ContractingSerials.AllKeys.Order(), await context.NumberSequences.Select(n => n.Key).OrderBy(k => k).ToListAsync());
        // The company profile seed the first run shows until the firm's own details are saved.
        Assert.Equal(CompanySettings.SeedName, (await CompanySettings.GetAsync(context)).Name);
    }

    [Fact]
    public async Task Each_migration_down_drops_what_its_up_made()
    {
        await using var office = await Office.OpenAsync();
        await using var context = office.Context();
        var migrator = context.GetService<IMigrator>();

        // Going back to InitialCreate reverts the later migration, which is the one that gives
        // PurchaseBills its DocumentPath column.
        await migrator.MigrateAsync("InitialCreate");
        Assert.DoesNotContain("DocumentPath", await ColumnsAsync(context, "PurchaseBills"));
        // InitialDatabase runs every Down, which leaves no module tables.
        await migrator.MigrateAsync(Migration.InitialDatabase);
        Assert.Empty(await TablesAsync(context));
        await migrator.MigrateAsync();
        Assert.Contains("DocumentPath", await ColumnsAsync(context, "PurchaseBills"));
    }

    [Fact]
    public async Task In_one_shared_database_the_migrations_fill_the_module_schema()
    {
        await using var office = await Office.OpenAsync(migrate: false);
        var options = new DbContextOptionsBuilder<ContractingDbContext>();
        // Each run gets a new database name, with the contracting module schema over it.
        options.UseSqlServer($"Server=.;Database=single_{Guid.NewGuid():N}").UseModuleSchema("contracting");
        await using var context = new ContractingDbContext(options.Options);

        await context.Database.MigrateAsync();

        // The first customer serial in the shared database is C0001, so the sequence rows were
        // seeded there too.
        Assert.Equal("C0001", await context.NextAsync(ContractingSerials.CustomerKey, ContractingSerials.CustomerPrefix));
        Assert.Contains("contracting.Customers", await TablesAsync(context));
        // The database is deleted at the end because it is not the office's own.
        await context.Database.EnsureDeletedAsync();
    }

    // The module's own tables, without SQLite's and EF's bookkeeping.
    private static Task<List<string>> TablesAsync(DbContext context) => context.Database.SqlQueryRaw<string>(
        "SELECT name AS Value FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_EF%' ESCAPE '\\'").ToListAsync();

    private static Task<List<string>> ColumnsAsync(DbContext context, string table) =>
        context.Database.SqlQueryRaw<string>("SELECT name AS Value FROM pragma_table_info({0})", table).ToListAsync();
}
