using Best.Core.Entry;
using Education.Data;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

public class SchemaTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("edu")]
    public async Task The_migrations_build_the_model_on_an_empty_database(string? schema)
    {
        _ = School.Today; // the stand-in's folder
        await using var db = new EducationDbContext(School.Options("Schema_" + Guid.NewGuid().ToString("N"), schema));

        await db.Database.MigrateAsync();

        // In a module schema the model differs from the snapshot by the schema alone, which is not a change.
        Assert.Equal(schema is not null, db.Database.HasPendingModelChanges());
        Assert.Equal(3, (await db.Database.GetAppliedMigrationsAsync()).Count());
        // Every serial key starts its counter at 1, the ones the later migrations brought too.
        Assert.Equal(EducationSerials.AllKeys.Order(), await db.NumberSequences.Select(s => s.Key).OrderBy(k => k).ToListAsync());
        Assert.Equal("HS0001", await db.NextAsync(EducationSerials.HostelKey, EducationSerials.HostelPrefix));
        Assert.Empty(await db.Hostels.ToListAsync());
    }
}
