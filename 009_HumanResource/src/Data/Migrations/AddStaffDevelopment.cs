using Microsoft.EntityFrameworkCore.Migrations;

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddStaffDevelopment : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped children first. SQL Server refuses to drop a table that a foreign
            // key still references, so any table that points at one dropped below must stay above
            // it. A new table goes before everything it references.
            migrationBuilder.DropTable(
                name: "CommitteeActions");

            migrationBuilder.DropTable(
                name: "CommitteeCases");

            migrationBuilder.DropTable(
                name: "DelegationLines");

            migrationBuilder.DropTable(
                name: "DevelopmentRoles");

            migrationBuilder.DropTable(
                name: "Internships");

            migrationBuilder.DropTable(
                name: "PlanApprovals");

            migrationBuilder.DropTable(
                name: "PlanMilestones");

            migrationBuilder.DropTable(
                name: "Promotions");

            migrationBuilder.DropTable(
                name: "Qualifications");

            migrationBuilder.DropTable(
                name: "Redesignations");

            migrationBuilder.DropTable(
                name: "ReviewMeetings");

            // From here on come the tables that the ones above may reference. Their relative order
            // also follows dependency, so Positions and DevelopmentLookups go last.
            migrationBuilder.DropTable(
                name: "Delegations");

            migrationBuilder.DropTable(
                name: "Milestones");

            migrationBuilder.DropTable(
                name: "ProgressReports");

            migrationBuilder.DropTable(
                name: "CommitteeMeetings");

            migrationBuilder.DropTable(
                name: "DevelopmentPlans");

            migrationBuilder.DropTable(
                name: "Trainees");

            migrationBuilder.DropTable(
                name: "Positions");

            // DevelopmentLookups is dropped last among the tables, so every table that may point
            // at it is already gone.
            migrationBuilder.DropTable(
                name: "DevelopmentLookups");

            // NumberSequences itself is kept, because it lies outside this change. Only the rows
            // this change seeded, one per document kind, are removed. Each DeleteData becomes a
            // plain DELETE by Key, so a missing row affects zero rows and raises no error. If Up
            // seeds a new key, add its matching delete here, or a later re-apply of Up would hit
            // the leftover row.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "CommitteeAction");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "CommitteeMeeting");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Delegation");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "DevLookup");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "DevPlan");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "DevRole");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Internship");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Milestone");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "PlanApproval");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Position");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "ProgressReport");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Promotion");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Qualification");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Redesignation");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "ReviewMeeting");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Trainee");
        }
    }
}
