using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;

namespace PointOfSale.Tests;

public class SchemaTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("pos")]
    public async Task The_migrations_build_the_model_with_its_number_series_alone_or_in_the_shared_database(string? schema)
    {
        var database = await PosDatabase.CreateAsync(schema);
        await using var context = database.Open();

        Assert.Equal(4, (await context.Database.GetAppliedMigrationsAsync()).Count());
        Assert.Equal(PointOfSaleSerials.AllKeys.Order(), (await context.NumberSequences.Select(n => n.Key).ToListAsync()).Order());
        // In its own database the model is exactly what the migrations made; in the shared one it differs by the schema alone.
        if (schema is null) Assert.False(context.Database.HasPendingModelChanges());
    }
}
