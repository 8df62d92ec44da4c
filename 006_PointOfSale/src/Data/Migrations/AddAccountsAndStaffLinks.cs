using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PointOfSale.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PointOfSaleDbContext))]
    [Migration("20261114012429_AddAccountsAndStaffLinks")]
    public partial class AddAccountsAndStaffLinks : Migration
    {
    }
}
