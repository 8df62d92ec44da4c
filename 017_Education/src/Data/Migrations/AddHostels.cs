using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Education.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddHostels : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first: HostelAllotments and HostelVisitors are dropped before
            // HostelRooms and Hostels, so a foreign key to a parent never blocks a parent drop.
            migrationBuilder.DropTable(
                name: "HostelAllotments");

            migrationBuilder.DropTable(
                name: "HostelVisitors");

            migrationBuilder.DropTable(
                name: "MealCounts");

            migrationBuilder.DropTable(
                name: "MealMenus");

            migrationBuilder.DropTable(
                name: "Newspapers");

            migrationBuilder.DropTable(
                name: "OutPasses");

            // HostelRooms is dropped before Hostels; the rooms table is treated as dependent on
            // the hostels table.
            migrationBuilder.DropTable(
                name: "HostelRooms");

            migrationBuilder.DropTable(
                name: "Hostels");

            // Kitchens goes last among the tables, after MealCounts and MealMenus, which are
            // dropped earlier.
            migrationBuilder.DropTable(
                name: "Kitchens");

            // Removes the numbering sequence rows that Up seeded. Each call deletes by the "Key"
            // column, so a key with no row deletes nothing.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostel");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostelAllotment");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostelRoom");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostelVisitor");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduKitchen");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduNewspaper");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduOutPass");

            // These settings columns are the feature switches added in Up. Dropping them discards
            // any stored switch values, and they come back only with their defaults if Up runs
            // again.
            migrationBuilder.DropColumn(
                name: "CanteenEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "CanteenLocationCode",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "HostelFeesEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "HostelOutPassEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "HostelVisitorsEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "HostelsEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "MealCountEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "MessEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "NewspapersEnabled",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "WeeklyMenuEnabled",
                table: "Settings");
        }
    }
}
