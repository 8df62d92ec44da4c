using Best.Core.Data;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Tests;

/// <summary>A migrated Point of Sale database on the SQL Server stand-in, in a folder of its own.</summary>
public sealed class PosDatabase
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("pos-tests").FullName;
    private readonly string connection = $"Server=.;Database=Pos{Guid.NewGuid():N};Trusted_Connection=True;";
    private readonly string? schema;

    private PosDatabase(string? schema) => this.schema = schema;

    /// <summary>Opens the context the way the module registers it: UseSqlServer, and the module schema in one database.</summary>
    public PointOfSaleDbContext Open()
    {
        Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", Folder);
        var options = new DbContextOptionsBuilder<PointOfSaleDbContext>().UseSqlServer(connection);
        if (schema is not null) options.UseModuleSchema(schema);
        return new PointOfSaleDbContext(options.Options);
    }

    public static async Task<PosDatabase> CreateAsync(string? schema = null)
    {
        var database = new PosDatabase(schema);
        await using var context = database.Open();
        await context.Database.MigrateAsync();
        return database;
    }
}
