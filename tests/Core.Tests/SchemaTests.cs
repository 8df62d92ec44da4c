/*
 * Tests for module schemas in the shared data layer. UseModuleSchema puts a module's tables and
 * its migration history under one schema, and migrations written without a schema follow it.
 * TenantDbContextFactory picks a schema for each tenant from the ambient TenantContext.
 * BooksContext and NotesMigration serve as a sample module written the way the modules write
 * theirs.
 */
using Best.Core.Data;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Core.Tests;

public class SchemaTests
{
    /// <summary>
    /// Builds in-memory SQLite options and adds a module schema only when one is given; the tenant
    /// test passes this method as its options builder.
    /// </summary>
    private static DbContextOptions<BooksContext> Options(string? schema)
    {
        var builder = new DbContextOptionsBuilder<BooksContext>().UseSqlite("Data Source=:memory:");
        if (schema is not null) builder.UseModuleSchema(schema);
        return builder.Options;
    }

    /// <summary>
    /// Reads the schema the model gave Note, which is null when none was set.
    /// </summary>
    private static string? SchemaOf(BooksContext context) =>
        context.Model.FindEntityType(typeof(Note))!.GetSchema();

    [Fact]
    public void A_module_schema_holds_the_tables_and_the_migration_history()
    {
        using var single = new BooksContext(Options("acct"));
        using var own = new BooksContext(Options(null));

        Assert.Equal("acct", SchemaOf(single));
        // The schema also moves the migrations history table, so each module keeps its own record
        // of applied migrations.
        Assert.Equal("acct", single.GetService<IDbContextOptions>()
            .Extensions.OfType<Microsoft.EntityFrameworkCore.Infrastructure.RelationalOptionsExtension>().Single()
            .MigrationsHistoryTableSchema);
        // With one database per module the default schema stays.
        Assert.Null(SchemaOf(own));
    }

    [Fact]
    public async Task Migrations_written_without_a_schema_land_in_the_module_schema_of_one_database()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", folder);
        BooksContext Open(string schema)
        {
            var builder = new DbContextOptionsBuilder<BooksContext>().UseSqlServer("Server=.;Database=Shared;Trusted_Connection=True");
            builder.UseModuleSchema(schema);
            return new(builder.Options);
        }

        // Both modules migrate the same Shared database, each under its own schema.
        await using (var acct = Open("acct")) await acct.Database.MigrateAsync();
        await using (var hr = Open("hr")) await hr.Database.MigrateAsync();
        await using (var acct = Open("acct"))
        {
            acct.Add(new Note { SerialNumber = "N0001", Text = "books" });
            await acct.SaveChangesAsync();
        }

        // The note saved under acct is not seen under hr: the same table name is kept apart by
        // schema.
        await using (var hr = Open("hr")) Assert.Empty(await hr.Set<Note>().ToListAsync());
        await using (var acct = Open("acct")) Assert.Single(await acct.Set<Note>().ToListAsync());
    }

    [Fact]
    public void Each_tenant_opens_its_own_schema_of_the_module()
    {
        // The factory takes the module name, the options builder and a constructor for the
        // context.
        var factory = new TenantDbContextFactory<BooksContext>("acct", Options, o => new BooksContext(o));

        using (TenantContext.Use(new TenantInfo("Demo", "Demo School")))
        using (var demo = factory.CreateDbContext())
        {
            // The schema is the tenant code in lower case joined to the module name, so Demo gives
            // demo_acct.
            Assert.Equal("demo_acct", SchemaOf(demo));
            // An inner Use switches the tenant for contexts created inside it.
            using (TenantContext.Use(new TenantInfo("north", "North Branch")))
            using (var north = factory.CreateDbContext())
                Assert.Equal("north_acct", SchemaOf(north));
        }

        // Outside any tenant there is no copy to open.
        Assert.Throws<InvalidOperationException>(() => factory.CreateDbContext());
    }
}

/// <summary>A migration as the modules' are written: no schema named.</summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BooksContext)), Migration("20260101000000_Notes")]
public sealed class NotesMigration : Migration
{
    /// <summary>
    /// Creates Notes with no schema named, leaving the schema to the context's options.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.CreateTable("Notes", c => new
        {
            Id = c.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
            SerialNumber = c.Column<string>(nullable: false),
            Text = c.Column<string>(nullable: false),
            CreatedUtc = c.Column<DateTime>(nullable: false),
            UpdatedUtc = c.Column<DateTime>(nullable: true),
        }, constraints: t => t.PrimaryKey("PK_Notes", x => x.Id));
}
