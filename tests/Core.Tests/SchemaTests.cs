using Best.Core.Data;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Core.Tests;

public class SchemaTests
{
    private static DbContextOptions<BooksContext> Options(string? schema)
    {
        var builder = new DbContextOptionsBuilder<BooksContext>().UseSqlite("Data Source=:memory:");
        if (schema is not null) builder.UseModuleSchema(schema);
        return builder.Options;
    }

    private static string? SchemaOf(BooksContext context) =>
        context.Model.FindEntityType(typeof(Note))!.GetSchema();

    [Fact]
    public void A_module_schema_holds_the_tables_and_the_migration_history()
    {
        using var single = new BooksContext(Options("acct"));
        using var own = new BooksContext(Options(null));

        Assert.Equal("acct", SchemaOf(single));
        Assert.Equal("acct", single.GetService<IDbContextOptions>()
            .Extensions.OfType<Microsoft.EntityFrameworkCore.Infrastructure.RelationalOptionsExtension>().Single()
            .MigrationsHistoryTableSchema);
        // With one database per module the default schema stays.
        Assert.Null(SchemaOf(own));
    }

    [Fact]
    public void Each_tenant_opens_its_own_schema_of_the_module()
    {
        var factory = new TenantDbContextFactory<BooksContext>("acct", Options, o => new BooksContext(o));

        using (TenantContext.Use(new TenantInfo("Demo", "Demo School")))
        using (var demo = factory.CreateDbContext())
        {
            Assert.Equal("demo_acct", SchemaOf(demo));
            using (TenantContext.Use(new TenantInfo("north", "North Branch")))
            using (var north = factory.CreateDbContext())
                Assert.Equal("north_acct", SchemaOf(north));
        }

        // Outside any tenant there is no copy to open.
        Assert.Throws<InvalidOperationException>(() => factory.CreateDbContext());
    }
}
