/*
 * Creates the WeeklyRoster table when this EF Core migration is applied and drops it when the
 * migration is reverted. Up builds the table with a string Number column as its primary key, plus
 * audit, activation, void and publishing columns and roster columns for client, coordinator, user,
 * shift and shift date. It then adds seven non-unique single-column indexes on that table. Down
 * removes the table, its indexes and every row it holds.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
  [DbContext(typeof(HumanResourceDbContext))]
  [Migration("20261113164516_AddWeeklyRoster")]
  public partial class AddWeeklyRoster : Migration
  {
    /// <summary>
    /// CreateTable has to run before the CreateIndex calls, because each index names the
    /// WeeklyRoster table, and that table must already exist when the index is built.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
      // Every column marked nullable: false has no default value here. So each insert must supply
      // Number, Name, CreatedBy, CreatedTerminal, CreatedDate, IsVoid, IsReject, ActiveStatus,
      // ClientCode, CoordinatorCode, UserCode, ShiftCode, ShiftDate, IsPublished and
      // SylviaSyncStatus.
      migrationBuilder.CreateTable(
        name: "WeeklyRoster",
        columns: table => new
        {
          Number = table.Column<string>(nullable: false),

          Name = table.Column<string>(nullable: false),
          CreatedBy = table.Column<string>(nullable: false),
          CreatedTerminal = table.Column<string>(nullable: false),
          CreatedDate = table.Column<System.DateTime>(nullable: false),
          ModifiedBy = table.Column<string>(nullable: true),
          ModifiedDate = table.Column<System.DateTime>(nullable: true),
          VoidBy = table.Column<string>(nullable: true),
          VoidDate = table.Column<System.DateTime>(nullable: true),
          IsVoid = table.Column<bool>(nullable: false),
          IsReject = table.Column<bool>(nullable: false),
          ActiveStatus = table.Column<bool>(nullable: false),
          ActiveRemarks = table.Column<string>(nullable: true),
          ActiveDate = table.Column<System.DateTime>(nullable: true),
          ActiveBy = table.Column<string>(nullable: true),
          HookRowId = table.Column<int>(nullable: true),

          ClientCode = table.Column<string>(nullable: false),
          CoordinatorCode = table.Column<string>(nullable: false),

          UserCode = table.Column<string>(nullable: false),
          UserName = table.Column<string>(nullable: true),

          ShiftCode = table.Column<string>(nullable: false),

          ShiftDate = table.Column<System.DateTime>(nullable: false),
          StartTime = table.Column<string>(nullable: true),
          FinishTime = table.Column<string>(nullable: true),

          Status = table.Column<string>(nullable: true),

          Notes = table.Column<string>(nullable: true),

          IsPublished = table.Column<bool>(nullable: false),
          PublishedAt = table.Column<System.DateTime>(nullable: true),
          SylviaSyncStatus = table.Column<int>(nullable: false),
          SylviaSyncError = table.Column<string>(nullable: true),

          ExternalNumber = table.Column<int>(nullable: true),
        },
        constraints: table =>
        {
          // Number is the only key column, so no two rows can share a Number. No foreign keys are
          // declared, so the code columns are not checked against any other table.
          table.PrimaryKey("PK_WeeklyRoster", x => x.Number);
        });

      // None of these indexes is unique. For example, many roster rows may carry the same
      // ClientCode, UserCode or ShiftDate.
      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_ClientCode",
        table: "WeeklyRoster",
        column: "ClientCode");

      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_CoordinatorCode",
        table: "WeeklyRoster",
        column: "CoordinatorCode");

      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_UserCode",
        table: "WeeklyRoster",
        column: "UserCode");

      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_HookRowId",
        table: "WeeklyRoster",
        column: "HookRowId");

      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_ExternalNumber",
        table: "WeeklyRoster",
        column: "ExternalNumber");

      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_ShiftDate",
        table: "WeeklyRoster",
        column: "ShiftDate");

      migrationBuilder.CreateIndex(
        name: "IX_WeeklyRoster_IsPublished",
        table: "WeeklyRoster",
        column: "IsPublished");
    }

    /// <summary>
    /// Down undoes Up only by dropping the whole table, so all roster data stored in it is lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
      migrationBuilder.DropTable(
        name: "WeeklyRoster");
    }
  }
}
