using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddWeeklyRoster : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // RosterLines goes first because its rows presumably reference WeeklyRosters; dropping
            // the parent first would fail on the foreign key.
            migrationBuilder.DropTable(
                name: "RosterLines");

            migrationBuilder.DropTable(
                name: "WeeklyRosters");

            // Removes only the sequence row keyed "WeeklyRoster"; other numbering sequences stay
            // untouched.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "WeeklyRoster");
        }
    }
}
