/*
 * Gives EF Core design-time tools a SQL Server-backed PointOfSaleDbContext, built from a fixed
 * connection string; the tools' args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace PointOfSale.Data {
    public sealed class PointOfSaleDesignTimeFactory : IDesignTimeDbContextFactory<PointOfSaleDbContext> {
        public PointOfSaleDbContext CreateDbContext(string[] args) {
            // Connects to the local SQLEXPRESS instance using Windows authentication.
            return new PointOfSaleDbContext(new DbContextOptionsBuilder<PointOfSaleDbContext>().UseSqlServer("Server=.\\SQLEXPRESS;Database=Fabrikam_PointOfSale_DesignTimeOnly;Trusted_Connection=True;TrustServerCertificate=True;").Options);
        }
    }
}
