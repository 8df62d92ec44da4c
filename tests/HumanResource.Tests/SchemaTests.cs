using HumanResource.Data;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Tests;

public class SchemaTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_migrations_create_the_model_on_an_empty_database(bool moduleSchema)
    {
        _ = HrDatabase.Folder;
        var options = new DbContextOptionsBuilder<HumanResourceDbContext>()
            .UseSqlServer($"Server=.;Database=schema{Guid.NewGuid():N};Trusted_Connection=True");
        if (moduleSchema) Best.Core.Data.ModuleSchema.UseModuleSchema(options, "hr");
        await using var context = new HumanResourceDbContext(options.Options);

        await context.Database.MigrateAsync();

        Assert.Equal(6, (await context.Database.GetAppliedMigrationsAsync()).Count());
        // In a module schema the model differs from the snapshot by the schema alone.
        if (!moduleSchema) Assert.False(context.Database.HasPendingModelChanges());
        // Every counter the module numbers with is seeded, starting at 1.
        var counters = await context.NumberSequences.ToListAsync();
        Assert.Equal(HumanResourceSerials.AllKeys.Concat(DevelopmentSerials.AllKeys).Order(), counters.Select(c => c.Key).Order());
        Assert.All(counters, c => Assert.Equal(1, c.NextValue));
        // Each entity of the model reads from its table.
        foreach (var set in typeof(HumanResourceDbContext).GetProperties().Where(p => p.PropertyType.Name == "DbSet`1"))
            Assert.Empty(((IQueryable<object>)set.GetValue(context)!).Where(_ => false).ToList());
    }
}
