using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PointOfSale.Data;

#nullable disable

namespace PointOfSale.Data.Migrations
{
    public partial class AddAccountsAndStaffLinks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "SalesPersonEmployeeId",
                table: "SalesOrders",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "RecoveredFromSalary",
                table: "SaleBills",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "SalaryRunNumber",
                table: "SaleBills",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "SalesPersonEmployeeId",
                table: "SaleBills",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "StaffEmployeeId",
                table: "SaleBills",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "Collections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentReference = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Collections", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Collections_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Postings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SourceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    SourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceSerial = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    YearName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    VoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReversalVoucherNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PostedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Postings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    CashHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SalesHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SalesReturnHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    PurchasesHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    StockLossHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    RoundOffHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OtherChargesHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ReceivableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    PayableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    StaffRecoveryHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OutputCgstHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OutputSgstHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OutputIgstHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    InputCgstHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    InputSgstHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    InputIgstHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    BankHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    AutoPost = table.Column<bool>(type: "INTEGER", nullable: false),
                    CounterMode = table.Column<int>(type: "INTEGER", nullable: false),
                    IncentivePercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SupplierPayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SupplierId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentReference = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SupplierPayments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SupplierPayments_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "PosCollection", 1 },
                    { "PosSupplierPayment", 1 }
                });

            migrationBuilder.CreateIndex(
                name: "IX_Collections_CustomerId",
                table: "Collections",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Collections_SerialNumber",
                table: "Collections",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SupplierPayments_SerialNumber",
                table: "SupplierPayments",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SupplierPayments_SupplierId",
                table: "SupplierPayments",
                column: "SupplierId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Collections");

            migrationBuilder.DropTable(
                name: "Postings");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "SupplierPayments");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "PosCollection");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "PosSupplierPayment");

            migrationBuilder.DropColumn(
                name: "SalesPersonEmployeeId",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "RecoveredFromSalary",
                table: "SaleBills");

            migrationBuilder.DropColumn(
                name: "SalaryRunNumber",
                table: "SaleBills");

            migrationBuilder.DropColumn(
                name: "SalesPersonEmployeeId",
                table: "SaleBills");

            migrationBuilder.DropColumn(
                name: "StaffEmployeeId",
                table: "SaleBills");
        }
    }
}
