using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PointOfSale.Data.Migrations;

/// <summary>
/// Supplier returns plus Collections pinned to a specific sale bill.
/// </summary>
public partial class AddSupplierReturnsAndBillCollections : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The foreign key is dropped first because SQL Server refuses to drop a column or its
        // index while a constraint still references them.
        migrationBuilder.DropForeignKey(
            name: "FK_Collections_SaleBills_SaleBillId",
            table: "Collections");

        // Lines are dropped before SupplierReturns, since each line presumably references its
        // parent return.
        migrationBuilder.DropTable(
            name: "SupplierReturnLines");

        migrationBuilder.DropTable(
            name: "SupplierReturns");

        migrationBuilder.DropIndex(
            name: "IX_Collections_SaleBillId",
            table: "Collections");

        migrationBuilder.DeleteData(
            table: "NumberSequences",
            keyColumn: "Key",
            keyValue: "SupplierReturn");

        // SaleBillId goes last, after its index and foreign key are gone.
        migrationBuilder.DropColumn(
            name: "SaleBillId",
            table: "Collections");
    }
}
