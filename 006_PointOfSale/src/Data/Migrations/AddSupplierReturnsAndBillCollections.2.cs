using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PointOfSale.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PointOfSaleDbContext))]
    [Migration("20261114100531_AddSupplierReturnsAndBillCollections")]
    public partial class AddSupplierReturnsAndBillCollections : Migration
    {
    }
}
