/*
 * Moves a SQLite database forward by adding payroll, statutory and overtime columns to
 * PayrollLines, PayrollAdjustments, Employees and Attendances, creating eight new tables, seeding
 * NumberSequences rows and building indexes; Down undoes all of it. Up creates PayHeads before
 * AllowanceClaims and EmployeePayHeads, which both declare foreign keys to it. Every new
 * non-nullable column on an existing table has a default, so rows already stored get false or 0
 * and the migration needs no data backfill. The seven seeded NumberSequences keys line up with the
 * seven new tables that carry a SerialNumber column.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddPayrollAndStaffFeatures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every PayrollLines row already stored gets false here, which SQLite keeps as the
            // integer 0, because the column is non-nullable and declares a default.
            migrationBuilder.AddColumn<bool>(
                name: "EsiApplicable",
                table: "PayrollLines",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The money columns on PayrollLines share one shape: decimal with precision 18 and
            // scale 2, non-nullable, default 0. With 18 digits and 2 after the point, 16 remain
            // before it, so the largest value is 9999999999999999.99. Existing lines get 0 rather
            // than null, so sums over old and new lines need no null handling.
            migrationBuilder.AddColumn<decimal>(
                name: "EsiEmployee",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // EsiEmployer is a column of its own beside EsiEmployee, so the two amounts on a line
            // are stored independently and the schema derives neither from the other.
            migrationBuilder.AddColumn<decimal>(
                name: "EsiEmployer",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // EsiWages keeps its base amount on the line itself, apart from anything stored on
            // Employees.
            migrationBuilder.AddColumn<decimal>(
                name: "EsiWages",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // FestivalFund and FestivalFundPayout are two separate amounts on the same line, each
            // defaulting to 0 on existing lines.
            migrationBuilder.AddColumn<decimal>(
                name: "FestivalFund",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Old lines get 0 here as well, and that stored 0 cannot be told apart from a line
            // that really recorded nothing.
            migrationBuilder.AddColumn<decimal>(
                name: "FestivalFundPayout",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // KittySavings follows the FestivalFund pattern: one amount column here and a payout
            // column next, both decimal(18,2) with default 0.
            migrationBuilder.AddColumn<decimal>(
                name: "KittySavings",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Like FestivalFundPayout, this is separate from Employees.KittySavingsAmount added
            // further down. The schema does not tie a line's value to the employee's setting.
            migrationBuilder.AddColumn<decimal>(
                name: "KittySavingsPayout",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // OvertimeAmount and OvertimeHours are stored separately. The schema does not check
            // that the amount equals hours times Employees.OvertimeRate, so whether they agree
            // depends on whatever code writes the lines.
            migrationBuilder.AddColumn<decimal>(
                name: "OvertimeAmount",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Fractional hours such as 1.50 fit in decimal(18,2). This column is non-nullable with
            // default 0, while the Attendances column of the same name, added below, is nullable.
            migrationBuilder.AddColumn<decimal>(
                name: "OvertimeHours",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // PfApplicable follows EsiApplicable: a bool stored as INTEGER, false for every
            // existing line.
            migrationBuilder.AddColumn<bool>(
                name: "PfApplicable",
                table: "PayrollLines",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // PfEmployee and PfEmployer mirror the ESI pair and give two independent amounts per
            // line.
            migrationBuilder.AddColumn<decimal>(
                name: "PfEmployee",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // PfEmployer defaults to 0 on existing lines, so totals over old runs see no amount in
            // it.
            migrationBuilder.AddColumn<decimal>(
                name: "PfEmployer",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // PfWages, like EsiWages, stores the base amount on the line rather than only on the
            // employee.
            migrationBuilder.AddColumn<decimal>(
                name: "PfWages",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Reimbursements holds one total per line. The claims themselves sit in
            // AllowanceClaims, created below, and they carry PayrollRunId and PayrollRunNumber,
            // not a reference to a line.
            migrationBuilder.AddColumn<decimal>(
                name: "Reimbursements",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Tds defaults to 0, so existing lines show no tax deducted.
            migrationBuilder.AddColumn<decimal>(
                name: "Tds",
                table: "PayrollLines",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // The column is nullable and has no default, so every existing PayrollAdjustments row
            // gets null. Only adjustments given a value later carry a PayHeadId.
            migrationBuilder.AddColumn<int>(
                name: "PayHeadId",
                table: "PayrollAdjustments",
                type: "INTEGER",
                nullable: true);

            // Employees get their own EsiApplicable flag with default false, so after Up no
            // existing employee is marked until someone changes the value.
            migrationBuilder.AddColumn<bool>(
                name: "EsiApplicable",
                table: "Employees",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // EsiNumber, PfNumber and Uan are nullable text, with lengths 17, 30 and 12 recorded
            // in the model. SQLite does not enforce a declared length on TEXT, so the database
            // itself accepts longer values.
            migrationBuilder.AddColumn<string>(
                name: "EsiNumber",
                table: "Employees",
                type: "TEXT",
                maxLength: 17,
                nullable: true);

            // FestivalFundAmount, KittySavingsAmount, MonthlyTds and OvertimeRate all start at 0
            // for existing employees.
            migrationBuilder.AddColumn<decimal>(
                name: "FestivalFundAmount",
                table: "Employees",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // KittySavingsAmount is a per-employee figure. The per-line KittySavings column above
            // is stored separately from it.
            migrationBuilder.AddColumn<decimal>(
                name: "KittySavingsAmount",
                table: "Employees",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // MonthlyTds is a fixed per-employee figure kept here, apart from the per-line Tds
            // column on PayrollLines.
            migrationBuilder.AddColumn<decimal>(
                name: "MonthlyTds",
                table: "Employees",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Because the default is 0, any amount worked out as hours times this rate comes to 0
            // for existing employees until the rate is set. For example, 4.5 hours at rate 0 gives
            // 0.00.
            migrationBuilder.AddColumn<decimal>(
                name: "OvertimeRate",
                table: "Employees",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // PfApplicable on Employees defaults to false for every existing employee, the same as
            // EsiApplicable above.
            migrationBuilder.AddColumn<bool>(
                name: "PfApplicable",
                table: "Employees",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // PfNumber is nullable, so existing employees have no number stored until one is
            // entered.
            migrationBuilder.AddColumn<string>(
                name: "PfNumber",
                table: "Employees",
                type: "TEXT",
                maxLength: 30,
                nullable: true);

            // TaxRegime is an integer with default 0, so every existing employee takes whatever
            // the value 0 represents.
            migrationBuilder.AddColumn<int>(
                name: "TaxRegime",
                table: "Employees",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Uan has the shortest declared length of the three identifier columns, 12, and is
            // null for existing rows.
            migrationBuilder.AddColumn<string>(
                name: "Uan",
                table: "Employees",
                type: "TEXT",
                maxLength: 12,
                nullable: true);

            // The column is nullable with no default, so existing attendance rows get null rather
            // than 0. A null and a stored 0.00 are different states for anything that reads this
            // column.
            migrationBuilder.AddColumn<decimal>(
                name: "OvertimeHours",
                table: "Attendances",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);

            // EmployeeAssets rows each belong to one employee through EmployeeId. The
            // Sqlite:Autoincrement annotation makes SQLite use AUTOINCREMENT, which keeps the ids
            // of deleted rows from being handed out again. ReturnedOn is nullable, but
            // ReturnCondition and RecoveryAmount are not, so an asset that has not been returned
            // still stores an integer condition and an amount.
            migrationBuilder.CreateTable(
                name: "EmployeeAssets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssetType = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Identifier = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    IssuedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ConditionAtIssue = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Value = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReturnedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReturnCondition = table.Column<int>(type: "INTEGER", nullable: false),
                    ReturnNotes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    RecoveryAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // SerialNumber is required here and gets a unique index further down, so every
                    // asset row needs a distinct serial.
                    table.PrimaryKey("PK_EmployeeAssets", x => x.Id);
                    // Restrict means an Employees row cannot be deleted while any EmployeeAssets
                    // row still references it. The delete fails instead of removing the assets.
                    table.ForeignKey(
                        name: "FK_EmployeeAssets_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holidays has no employee link; each row is a named date. Date is declared with type
            // date, where the other DateTime columns use TEXT, and a unique index below allows at
            // most one row per stored Date value.
            migrationBuilder.CreateTable(
                name: "Holidays",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Date = table.Column<DateTime>(type: "date", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Holidays has no foreign keys in either direction, so it stands apart from
                    // every other table here.
                    table.PrimaryKey("PK_Holidays", x => x.Id);
                });

            // PayHeads is created ahead of AllowanceClaims and EmployeePayHeads, so their
            // references point at a table that already exists. AppliesToAll and IsActive are bools
            // stored as INTEGER, and Kind is an int.
            migrationBuilder.CreateTable(
                name: "PayHeads",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AppliesToAll = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The Amount on PayHeads is a single decimal(18,2). EmployeePayHeads below
                    // carries its own Amount for each employee, so a per-employee value is stored
                    // apart from this one.
                    table.PrimaryKey("PK_PayHeads", x => x.Id);
                });

            // One employee may have several relieving requests, because the EmployeeId and Status
            // index below is not unique. LastWorkingDay is required, while NoDueIssuedOn and
            // NoDueIssuedBy can stay null.
            migrationBuilder.CreateTable(
                name: "RelievingRequests",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    RequestedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    NoticeDays = table.Column<int>(type: "INTEGER", nullable: false),
                    LastWorkingDay = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NoDueIssuedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NoDueIssuedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key. Nothing in the columns stops two requests from sharing
                    // an employee and a date.
                    table.PrimaryKey("PK_RelievingRequests", x => x.Id);
                    // Restrict again: an employee with any relieving request row cannot be
                    // deleted. SavingsWithdrawals and TaxDeclarations differ, because their rows
                    // cascade away with the employee.
                    table.ForeignKey(
                        name: "FK_RelievingRequests_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each withdrawal keeps both Amount and PaidAmount, both required, plus a FullBalance
            // flag. PayrollRunId, PayrollRunNumber and PaidOn are nullable, so a request can be
            // stored before it is tied to any payroll run.
            migrationBuilder.CreateTable(
                name: "SavingsWithdrawals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    RequestedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Fund = table.Column<int>(type: "INTEGER", nullable: false),
                    FullBalance = table.Column<bool>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PayrollRunId = table.Column<int>(type: "INTEGER", nullable: true),
                    PayrollRunNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    PaidAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    PaidOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Fund and Status are plain integers with no check constraint, so the database
                    // accepts any integer in them.
                    table.PrimaryKey("PK_SavingsWithdrawals", x => x.Id);
                    // Cascade: deleting an employee deletes all of that employee's withdrawal rows
                    // along with the employee.
                    table.ForeignKey(
                        name: "FK_SavingsWithdrawals_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StatutorySettings holds no employee or serial data and has no foreign keys. It
            // records only UpdatedUtc and UpdatedBy, with no creation fields. Nothing in this
            // migration inserts a row, so the table is empty after Up.
            migrationBuilder.CreateTable(
                name: "StatutorySettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PfEstablishmentCode = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    EsiEmployerCode = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Tan = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    PfEmployeePercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    PfEmployerPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    PfWageCeiling = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    EsiEmployeePercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    EsiEmployerPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    EsiWageLimit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PfPayableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    EsiPayableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    EmployerContributionHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    FestivalFundHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    KittySavingsHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TdsPayableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ProfessionalTaxHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    NoticePeriodDays = table.Column<int>(type: "INTEGER", nullable: false),
                    ClaimCutOffDay = table.Column<int>(type: "INTEGER", nullable: false),
                    ReimbursementHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OvertimeMultiplier = table.Column<decimal>(type: "decimal(4,2)", precision: 18, scale: 2, nullable: false),
                    DutyHoursPerDay = table.Column<decimal>(type: "decimal(4,2)", precision: 18, scale: 2, nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The head-code columns and the numeric settings are required and have no
                    // database default, so any insert must supply every one of them. A row without
                    // TdsPayableHeadCode, for example, is rejected by the NOT NULL constraint.
                    table.PrimaryKey("PK_StatutorySettings", x => x.Id);
                });

            // A declaration keeps FinancialYear as a plain integer and Section as an int, with
            // DeclaredAmount and ApprovedAmount as separate required amounts. The proof file is
            // described by StoredFileName (260), ProofFileName (200) and ContentType, all
            // nullable, so a declaration can exist without a proof.
            migrationBuilder.CreateTable(
                name: "TaxDeclarations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    FinancialYear = table.Column<int>(type: "INTEGER", nullable: false),
                    Section = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DeclaredAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ApprovedAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    StoredFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    ProofFileName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ApprovedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApprovedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // ApprovedOn and ApprovedBy are nullable, so an unapproved declaration leaves
                    // them null while ApprovedAmount, being required, still holds a number.
                    table.PrimaryKey("PK_TaxDeclarations", x => x.Id);
                    // Cascade: an employee's declarations are deleted with the employee.
                    table.ForeignKey(
                        name: "FK_TaxDeclarations_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PayHeadId is a required reference to PayHeads. SalaryMonth is required, while
            // PayrollRunId, PayrollRunNumber and PaidOn are nullable, so a claim can be stored
            // before it is paid in any run. The bill file is described by nullable StoredFileName,
            // BillFileName and ContentType.
            migrationBuilder.CreateTable(
                name: "AllowanceClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    PayHeadId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    BillNumber = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    BillDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ApprovedAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SubmittedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SalaryMonth = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusNote = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    PayrollRunId = table.Column<int>(type: "INTEGER", nullable: true),
                    PayrollRunNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    PaidOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StoredFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    BillFileName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Amount and ApprovedAmount are both required, so a claim always stores two
                    // figures even before it is decided.
                    table.PrimaryKey("PK_AllowanceClaims", x => x.Id);
                    // Deleting an employee removes that employee's claims.
                    table.ForeignKey(
                        name: "FK_AllowanceClaims_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict on PayHeadId: a pay head that any claim uses cannot be deleted.
                    // Deleting an employee still succeeds even when their claims point at pay
                    // heads, because the employee key cascades to the claims.
                    table.ForeignKey(
                        name: "FK_AllowanceClaims_PayHeads_PayHeadId",
                        column: x => x.PayHeadId,
                        principalTable: "PayHeads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each EmployeePayHeads row links one PayHead to one Employee with an Amount. It has
            // no SerialNumber and no audit fields, and no NumberSequences key is seeded for it.
            migrationBuilder.CreateTable(
                name: "EmployeePayHeads",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PayHeadId = table.Column<int>(type: "INTEGER", nullable: false),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate Id is the primary key. The unique pair index created below is
                    // what prevents duplicate assignments.
                    table.PrimaryKey("PK_EmployeePayHeads", x => x.Id);
                    // Deleting an employee removes that employee's pay head assignments.
                    table.ForeignKey(
                        name: "FK_EmployeePayHeads_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade here too, so deleting a PayHead removes its assignments. That delete
                    // still fails while any AllowanceClaims row references the pay head, because
                    // of the Restrict key above.
                    table.ForeignKey(
                        name: "FK_EmployeePayHeads_PayHeads_PayHeadId",
                        column: x => x.PayHeadId,
                        principalTable: "PayHeads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds one NumberSequences row with NextValue 1 for each of the seven new tables that
            // has a SerialNumber column. StatutorySettings and EmployeePayHeads have no such
            // column and get no row. NumberSequences is not created in this migration, so it must
            // already exist when Up runs.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "AllowanceClaim", 1 },
                    { "EmployeeAsset", 1 },
                    { "Holiday", 1 },
                    { "PayHead", 1 },
                    { "RelievingRequest", 1 },
                    { "SavingsWithdrawal", 1 },
                    { "TaxDeclaration", 1 }
                });

            // AllowanceClaims gets separate single-column indexes on both foreign key columns, so
            // a lookup by either EmployeeId or PayHeadId alone is indexed.
            migrationBuilder.CreateIndex(
                name: "IX_AllowanceClaims_EmployeeId",
                table: "AllowanceClaims",
                column: "EmployeeId");

            // This index on PayHeadId also serves the check SQLite makes, under the Restrict key,
            // when a pay head is deleted and it looks for referencing claims.
            migrationBuilder.CreateIndex(
                name: "IX_AllowanceClaims_PayHeadId",
                table: "AllowanceClaims",
                column: "PayHeadId");

            // The index is unique, so inserting a second claim with an existing SerialNumber
            // fails. Every new table with a SerialNumber column gets the same kind of unique
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_AllowanceClaims_SerialNumber",
                table: "AllowanceClaims",
                column: "SerialNumber",
                unique: true);

            // The index is ordered Status then SalaryMonth. A filter on Status, or on Status and
            // SalaryMonth together, can use it; a filter on SalaryMonth alone cannot, since that
            // is not the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_AllowanceClaims_Status_SalaryMonth",
                table: "AllowanceClaims",
                columns: new[] { "Status", "SalaryMonth" });

            // The index leads with EmployeeId, so it also serves lookups by employee alone, and
            // EmployeeAssets has no separate EmployeeId index.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeAssets_EmployeeId_Status",
                table: "EmployeeAssets",
                columns: new[] { "EmployeeId", "Status" });

            // A second asset with a serial already in use is rejected by this unique index.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeAssets_SerialNumber",
                table: "EmployeeAssets",
                column: "SerialNumber",
                unique: true);

            // The unique pair index below leads with PayHeadId, so this separate index covers
            // lookups by EmployeeId alone.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeePayHeads_EmployeeId",
                table: "EmployeePayHeads",
                column: "EmployeeId");

            // The index is unique on the pair, so an employee can hold a given pay head only once.
            // A second row with PayHeadId 3 and EmployeeId 7, when one already exists, is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeePayHeads_PayHeadId_EmployeeId",
                table: "EmployeePayHeads",
                columns: new[] { "PayHeadId", "EmployeeId" },
                unique: true);

            // The index is unique on Date, so adding a second holiday on a date that already has
            // one fails, whatever its Name.
            migrationBuilder.CreateIndex(
                name: "IX_Holidays_Date",
                table: "Holidays",
                column: "Date",
                unique: true);

            // Serials must be unique across holidays, separately from the Date rule above.
            migrationBuilder.CreateIndex(
                name: "IX_Holidays_SerialNumber",
                table: "Holidays",
                column: "SerialNumber",
                unique: true);

            // Pay head names must be unique. SQLite compares TEXT with BINARY collation by
            // default, so names that differ only in letter case count as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_PayHeads_Name",
                table: "PayHeads",
                column: "Name",
                unique: true);

            // The unique SerialNumber index works the same way as on the other new tables.
            migrationBuilder.CreateIndex(
                name: "IX_PayHeads_SerialNumber",
                table: "PayHeads",
                column: "SerialNumber",
                unique: true);

            // The index is not unique, so an employee can hold several relieving requests,
            // including several with the same Status.
            migrationBuilder.CreateIndex(
                name: "IX_RelievingRequests_EmployeeId_Status",
                table: "RelievingRequests",
                columns: new[] { "EmployeeId", "Status" });

            // Relieving request serials are unique.
            migrationBuilder.CreateIndex(
                name: "IX_RelievingRequests_SerialNumber",
                table: "RelievingRequests",
                column: "SerialNumber",
                unique: true);

            // SavingsWithdrawals gets a separate EmployeeId index because its composite index
            // below leads with Status.
            migrationBuilder.CreateIndex(
                name: "IX_SavingsWithdrawals_EmployeeId",
                table: "SavingsWithdrawals",
                column: "EmployeeId");

            // Withdrawal serials are unique.
            migrationBuilder.CreateIndex(
                name: "IX_SavingsWithdrawals_SerialNumber",
                table: "SavingsWithdrawals",
                column: "SerialNumber",
                unique: true);

            // The index is ordered Status then EmployeeId, so it serves queries by status, or by
            // status and employee together.
            migrationBuilder.CreateIndex(
                name: "IX_SavingsWithdrawals_Status_EmployeeId",
                table: "SavingsWithdrawals",
                columns: new[] { "Status", "EmployeeId" });

            // The index is not unique, so one employee can have many declarations in the same
            // FinancialYear, for example one per Section.
            migrationBuilder.CreateIndex(
                name: "IX_TaxDeclarations_EmployeeId_FinancialYear",
                table: "TaxDeclarations",
                columns: new[] { "EmployeeId", "FinancialYear" });

            // Declaration serials are unique, like those of the other new tables.
            migrationBuilder.CreateIndex(
                name: "IX_TaxDeclarations_SerialNumber",
                table: "TaxDeclarations",
                column: "SerialNumber",
                unique: true);
        }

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

            // EmployeeAssets references only Employees, which this migration does not drop.
            migrationBuilder.DropTable(
                name: "EmployeeAssets");

            // Dropping the table in SQLite also drops its indexes, including the unique PayHeadId
            // and EmployeeId pair.
            migrationBuilder.DropTable(
                name: "EmployeePayHeads");

            // Holidays has no foreign keys, so this drop depends on nothing else here.
            migrationBuilder.DropTable(
                name: "Holidays");

            // RelievingRequests rows are discarded whatever the Restrict key says, because that
            // key only governs deleting employees.
            migrationBuilder.DropTable(
                name: "RelievingRequests");

            // SavingsWithdrawals rows are removed along with any PaidAmount recorded on them.
            migrationBuilder.DropTable(
                name: "SavingsWithdrawals");

            // The configured percentages, ceilings and head codes are lost, and Up recreates the
            // table with no row.
            migrationBuilder.DropTable(
                name: "StatutorySettings");

            // The rows and their StoredFileName values go. Down performs no file operations, so
            // the files themselves are left where they are.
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

            // Each key is deleted with its own statement, and the keys match the rows InsertData
            // added in Up.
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

            // TaxDeclaration is the last of the seven seeded keys; no other NumberSequences row is
            // touched.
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

            // EsiWages and PfWages go as well, so the base amounts stored on each line cannot be
            // recovered after rollback.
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

            // Only the PayrollLines column is dropped here. The Attendances column of the same
            // name is dropped at the end of Down.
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

            // Tds is the last PayrollLines column, and after it that table has only the columns it
            // had before Up.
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

            // Running Up again adds EsiNumber, PfNumber and Uan back as null for every employee,
            // so the numbers have to be entered again.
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

            // If Up runs again, TaxRegime comes back as 0 for every employee, whatever each one
            // had before.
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
