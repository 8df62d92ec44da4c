/*
 * Adds supplier returns and lets a collection be tied to one sale bill. Up adds a nullable
 * SaleBillId column to Collections, creates the SupplierReturns header table and its
 * SupplierReturnLines child table, and seeds a SupplierReturn counter in NumberSequences. It then
 * indexes every new foreign-key column and links Collections to SaleBills. Down undoes these steps
 * in reverse dependency order, so nothing is dropped while something still depends on it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PointOfSale.Data.Migrations;

/// <summary>
/// Supplier returns plus Collections pinned to a specific sale bill.
/// </summary>
public partial class AddSupplierReturnsAndBillCollections : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing Collections rows stay valid with a null SaleBillId
        // and need no backfill.
        migrationBuilder.AddColumn<int>(
            name: "SaleBillId",
            table: "Collections",
            type: "INTEGER",
            nullable: true);

        // Each return row carries its own document totals (subtotal, discount, CGST, SGST, IGST,
        // round-off, total) in decimal(18,2) columns, alongside the InterState and TaxInclusive
        // flags stored as INTEGER.
        migrationBuilder.CreateTable(
            name: "SupplierReturns",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                SupplierId = table.Column<int>(type: "INTEGER", nullable: false),
                StockInwardId = table.Column<int>(type: "INTEGER", nullable: true),
                Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
            },
            constraints: table =>
            {
                // Id is an autoincrementing key, so callers insert returns without supplying Id.
                table.PrimaryKey("PK_SupplierReturns", x => x.Id);
                // No delete action is given here, unlike the supplier and location keys. Deleting
                // a stock inward therefore never removes returns, and a return may also have no
                // stock inward at all, because StockInwardId is nullable.
                table.ForeignKey(
                    name: "FK_SupplierReturns_StockInwards_StockInwardId",
                    column: x => x.StockInwardId,
                    principalTable: "StockInwards",
                    principalColumn: "Id");
                // Cascade means deleting a stock location deletes its returns, and through the
                // line table's own cascade, their lines as well.
                table.ForeignKey(
                    name: "FK_SupplierReturns_StockLocations_LocationId",
                    column: x => x.LocationId,
                    principalTable: "StockLocations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a supplier likewise cascades to all of that supplier's returns and
                // their lines.
                table.ForeignKey(
                    name: "FK_SupplierReturns_Suppliers_SupplierId",
                    column: x => x.SupplierId,
                    principalTable: "Suppliers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This table is created after SupplierReturns because its SupplierReturnId key must
        // reference an existing table.
        migrationBuilder.CreateTable(
            name: "SupplierReturnLines",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                SupplierReturnId = table.Column<int>(type: "INTEGER", nullable: false),
                ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SupplierReturnLines", x => x.Id);
                // Deleting a product cascades to every return line for that product, while the
                // parent return header and its stored totals are left in place.
                table.ForeignKey(
                    name: "FK_SupplierReturnLines_Products_ProductId",
                    column: x => x.ProductId,
                    principalTable: "Products",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Lines belong to their return, so removing a return removes all of its lines.
                table.ForeignKey(
                    name: "FK_SupplierReturnLines_SupplierReturns_SupplierReturnId",
                    column: x => x.SupplierReturnId,
                    principalTable: "SupplierReturns",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This seeds the counter row keyed SupplierReturn with NextValue 1. Down removes exactly
        // this row by its Key.
        migrationBuilder.InsertData(
            table: "NumberSequences",
            columns: new[] { "Key", "NextValue" },
            values: new object[] { "SupplierReturn", 1 });

        // This index covers the new SaleBillId column, so looking up the collections for a given
        // bill can avoid a full scan.
        migrationBuilder.CreateIndex(
            name: "IX_Collections_SaleBillId",
            table: "Collections",
            column: "SaleBillId");

        // Each of these indexes covers one foreign-key column, which speeds up joins and the
        // cascade deletes from the parent tables.
        migrationBuilder.CreateIndex(
            name: "IX_SupplierReturnLines_ProductId",
            table: "SupplierReturnLines",
            column: "ProductId");

        migrationBuilder.CreateIndex(
            name: "IX_SupplierReturnLines_SupplierReturnId",
            table: "SupplierReturnLines",
            column: "SupplierReturnId");

        migrationBuilder.CreateIndex(
            name: "IX_SupplierReturns_LocationId",
            table: "SupplierReturns",
            column: "LocationId");

        // Because this index is unique, inserting a second return with an existing SerialNumber
        // fails at the database.
        migrationBuilder.CreateIndex(
            name: "IX_SupplierReturns_SerialNumber",
            table: "SupplierReturns",
            column: "SerialNumber",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_SupplierReturns_StockInwardId",
            table: "SupplierReturns",
            column: "StockInwardId");

        migrationBuilder.CreateIndex(
            name: "IX_SupplierReturns_SupplierId",
            table: "SupplierReturns",
            column: "SupplierId");

        // The key is added last, after the column and its index exist. With no delete action
        // given, deleting a sale bill does not delete collections that point to it.
        migrationBuilder.AddForeignKey(
            name: "FK_Collections_SaleBills_SaleBillId",
            table: "Collections",
            column: "SaleBillId",
            principalTable: "SaleBills",
            principalColumn: "Id");
    }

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

        // The header table can go only once the line table, which references it, has been dropped.
        migrationBuilder.DropTable(
            name: "SupplierReturns");

        // The index is removed after its foreign key is gone and before the column it covers is
        // dropped.
        migrationBuilder.DropIndex(
            name: "IX_Collections_SaleBillId",
            table: "Collections");

        // This removes the seeded counter row by its Key, matching the InsertData in Up.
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
