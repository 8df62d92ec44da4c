using Education.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Education.Data.Migrations
{
    public partial class AddParentsPeriodAttendanceAndFinePayments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PeriodAttendances");

            migrationBuilder.DropTable(
                name: "StudentParents");

            migrationBuilder.DropTable(
                name: "Parents");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduParent");

            migrationBuilder.DropColumn(
                name: "PeriodWiseAttendance",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "FinePaidOn",
                table: "BookIssues");

            migrationBuilder.DropColumn(
                name: "FinePayMode",
                table: "BookIssues");
        }
    }
}
