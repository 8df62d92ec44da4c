using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddPayrollAndStaffFeatures : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses the migration. Every table and column dropped here is removed along
            // with its data, and running Up again recreates them empty. The dependent tables are
            // dropped first and PayHeads last. A table cannot be dropped while a foreign key still
            // points at it, so moving PayHeads higher would make the rollback fail if
            // EmployeePayHeads or another table references it.
            migrationBuilder.DropTable(
                name: "AllowanceClaims");

            migrationBuilder.DropTable(
                name: "EmployeeAssets");

            migrationBuilder.DropTable(
                name: "EmployeePayHeads");

            migrationBuilder.DropTable(
                name: "Holidays");

            migrationBuilder.DropTable(
                name: "RelievingRequests");

            migrationBuilder.DropTable(
                name: "SavingsWithdrawals");

            migrationBuilder.DropTable(
                name: "StatutorySettings");

            migrationBuilder.DropTable(
                name: "TaxDeclarations");

            // PayHeads must stay after EmployeePayHeads for the reason given above.
            migrationBuilder.DropTable(
                name: "PayHeads");

            // This removes the numbering rows that the migration seeded, matched on the Key
            // column. If a row is already missing, the delete affects no rows and does not stop
            // the rollback. Once the rows are gone, the counters they held are lost, so numbering
            // starts again from whatever Up seeds.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "AllowanceClaim");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EmployeeAsset");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Holiday");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "PayHead");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "RelievingRequest");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "SavingsWithdrawal");

            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "TaxDeclaration");

            // These payroll figures are stored per line and disappear with the columns. Any
            // payroll run saved while this migration was applied loses its statutory, overtime and
            // reimbursement amounts.
            migrationBuilder.DropColumn(
                name: "EsiApplicable",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "EsiEmployee",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "EsiEmployer",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "EsiWages",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "FestivalFund",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "FestivalFundPayout",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "KittySavings",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "KittySavingsPayout",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "OvertimeAmount",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "OvertimeHours",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "PfApplicable",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "PfEmployee",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "PfEmployer",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "PfWages",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "Reimbursements",
                table: "PayrollLines");

            migrationBuilder.DropColumn(
                name: "Tds",
                table: "PayrollLines");

            // This column is dropped separately from the PayHeads table. Any index or constraint
            // on it has to be gone before the column can be dropped.
            migrationBuilder.DropColumn(
                name: "PayHeadId",
                table: "PayrollAdjustments");

            // These are per-employee settings and identifiers. Dropping them discards every value
            // entered for them.
            migrationBuilder.DropColumn(
                name: "EsiApplicable",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "EsiNumber",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "FestivalFundAmount",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "KittySavingsAmount",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MonthlyTds",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "OvertimeRate",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "PfApplicable",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "PfNumber",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "TaxRegime",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "Uan",
                table: "Employees");

            // Attendance hours recorded as overtime are removed here, independently of the
            // OvertimeHours column on PayrollLines.
            migrationBuilder.DropColumn(
                name: "OvertimeHours",
                table: "Attendances");
        }
    }
}
