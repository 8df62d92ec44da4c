/*
 * Adds weekly rosters to the schema. WeeklyRosters holds one row per roster: its week start,
 * notes, serial number and audit columns. RosterLines holds one row per employee on a roster, with
 * a shift text for each weekday, total hours and a sort order. Up creates the parent table before
 * the child so that the child's foreign key has a target. It then seeds a "WeeklyRoster" numbering
 * row and adds the indexes. Down undoes these steps in reverse dependency order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddWeeklyRoster : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id autoincrements under SQLite. WeekStart and the audit timestamps are stored as
            // TEXT, the SQLite column type used here for DateTime values.
            migrationBuilder.CreateTable(
                name: "WeeklyRosters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WeekStart = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key; SerialNumber and WeekStart are kept unique by indexes
                    // further down.
                    table.PrimaryKey("PK_WeeklyRosters", x => x.Id);
                });

            // Must run after WeeklyRosters is created, because it references that table; the
            // Employees table must already exist. Each day column holds up to 30 characters of
            // text. TotalHours as decimal(6,2) holds at most 9999.99.
            migrationBuilder.CreateTable(
                name: "RosterLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WeeklyRosterId = table.Column<int>(type: "INTEGER", nullable: false),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Role = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Monday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Tuesday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Wednesday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Thursday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Friday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Saturday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Sunday = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    TotalHours = table.Column<decimal>(type: "decimal(6,2)", precision: 6, scale: 2, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RosterLines", x => x.Id);
                    // Deleting an employee also deletes every roster line of theirs.
                    table.ForeignKey(
                        name: "FK_RosterLines_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a roster deletes all of its lines, so lines never outlive their
                    // roster.
                    table.ForeignKey(
                        name: "FK_RosterLines_WeeklyRosters_WeeklyRosterId",
                        column: x => x.WeeklyRosterId,
                        principalTable: "WeeklyRosters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Starts the roster numbering at 1. The NumberSequences table must already exist with
            // Key and NextValue columns, or this insert fails.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[] { "WeeklyRoster", 1 });

            // Lets lookups and cascade deletes by employee alone use an index; the composite index
            // below leads with WeeklyRosterId, so it cannot serve them.
            migrationBuilder.CreateIndex(
                name: "IX_RosterLines_EmployeeId",
                table: "RosterLines",
                column: "EmployeeId");

            // An employee can appear at most once on a given roster; a second line for the same
            // roster and employee pair is rejected by the database.
            migrationBuilder.CreateIndex(
                name: "IX_RosterLines_WeeklyRosterId_EmployeeId",
                table: "RosterLines",
                columns: new[] { "WeeklyRosterId", "EmployeeId" },
                unique: true);

            // Each roster's serial number must be unique.
            migrationBuilder.CreateIndex(
                name: "IX_WeeklyRosters_SerialNumber",
                table: "WeeklyRosters",
                column: "SerialNumber",
                unique: true);

            // At most one roster can exist for any given WeekStart value; inserting a second
            // roster with the same value fails.
            migrationBuilder.CreateIndex(
                name: "IX_WeeklyRosters_WeekStart",
                table: "WeeklyRosters",
                column: "WeekStart",
                unique: true);
        }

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
