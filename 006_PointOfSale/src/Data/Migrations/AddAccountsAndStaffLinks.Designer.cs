using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PointOfSale.Data;

#nullable disable

namespace PointOfSale.Data.Migrations
{
    public partial class AddAccountsAndStaffLinks : Migration
    {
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
