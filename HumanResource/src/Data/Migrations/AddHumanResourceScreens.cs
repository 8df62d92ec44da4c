/*
 * Builds the human-resources schema in a SQLite database in a single Up step, bound to
 * HumanResourceDbContext by the attributes above. Tables are created so that each principal exists
 * before the tables whose foreign keys point at it. The NumberSequences table is then seeded, and
 * every index is added last. Most per-employee tables delete with their employee, while
 * departments, payroll runs that have postings, and cards that other cards point at are protected
 * by Restrict. Unique and filtered unique indexes enforce the business rules the schema itself
 * guarantees, such as one attendance per employee per day and one payroll line per employee per
 * run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(HumanResourceDbContext))]
    [Migration("20261002121301_AddHumanResourceScreens")]
    public partial class AddHumanResourceScreens : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Departments is created first because Employees references it. The
            // Sqlite:Autoincrement annotation makes SQLite issue ids that are never reused after a
            // row is deleted, and the same annotation recurs on every integer key below except
            // HrSettings. CostCentreCode may be null here, whereas PayrollPostings requires one.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CostCentreCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the key is declared inside the table. The uniqueness of Code and
                    // SerialNumber comes from separate indexes created near the end of Up.
                    table.PrimaryKey("PK_Departments", x => x.Id);
                });

            // FormDrafts has no foreign keys. UserName is plain text rather than a reference, so
            // drafts are not removed when rows elsewhere go. Json has no maxLength, so a payload
            // of any size is accepted.
            migrationBuilder.CreateTable(
                name: "FormDrafts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    FormKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Json = table.Column<string>(type: "TEXT", nullable: false),
                    SavedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // A draft is identified only by Id. The (UserName, FormKey) index added later
                    // is not unique, so the database allows several drafts for the same user and
                    // form.
                    table.PrimaryKey("PK_FormDrafts", x => x.Id);
                });

            // HrSettings is the one table whose Id carries no Autoincrement annotation, so every
            // insert must supply the key itself. All four head-code columns are non-null with no
            // default, so a row cannot be stored unless every code is given. The table tracks
            // updates only and has no created columns.
            migrationBuilder.CreateTable(
                name: "HrSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    SalaryExpenseHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SalaryPayableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DeductionsPayableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CardFeeHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The key is whatever Id the inserting code chooses, so two inserts with the
                    // same Id collide on this constraint.
                    table.PrimaryKey("PK_HrSettings", x => x.Id);
                });

            // The key is a string rather than an integer, and each row holds one counter in
            // NextValue. The rows are inserted by the InsertData call after all tables exist.
            migrationBuilder.CreateTable(
                name: "NumberSequences",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NextValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Because Key is the primary key, each sequence name can exist only once.
                    // Seeding or inserting a key that is already present fails.
                    table.PrimaryKey("PK_NumberSequences", x => x.Key);
                });

            // PeriodStart, PeriodEnd and PayDate use the column type name date, while the audit
            // and finalisation timestamps use TEXT. Both kinds map to DateTime. PayrollRuns must
            // exist before PayrollPostings and PayrollLines, which both reference it.
            migrationBuilder.CreateTable(
                name: "PayrollRuns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PeriodStart = table.Column<DateTime>(type: "date", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "date", nullable: false),
                    PayDate = table.Column<DateTime>(type: "date", nullable: false),
                    WorkDaysPerWeek = table.Column<int>(type: "INTEGER", nullable: false),
                    DeductCardFees = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    FinalisedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FinalisedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the Id key is declared here. The rule of one run per PeriodStart, and
                    // the unique SerialNumber, come from indexes added later.
                    table.PrimaryKey("PK_PayrollRuns", x => x.Id);
                });

            // Each slab row holds only a lower bound, FromGross, and a MonthlyTax amount; there is
            // no upper-bound column. decimal(18,2) means 16 integer digits and 2 decimals, so the
            // largest value the declared type describes is 9999999999999999.99.
            migrationBuilder.CreateTable(
                name: "ProfessionalTaxSlabs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FromGross = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    MonthlyTax = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // The key alone does not stop two slabs from sharing a FromGross. That rule
                    // comes from the unique index created near the end of Up.
                    table.PrimaryKey("PK_ProfessionalTaxSlabs", x => x.Id);
                });

            // DepartmentId is nullable, so an employee may belong to no department. IsActive and
            // RelievedDate are independent columns, and nothing in the schema ties one to the
            // other. EmploymentType and PayPeriod are stored as integers.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Designation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DepartmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    JoinedDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmploymentType = table.Column<int>(type: "INTEGER", nullable: false),
                    PayPeriod = table.Column<int>(type: "INTEGER", nullable: false),
                    PayRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PtApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    RelievedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Every per-employee table created after this one hangs its foreign key on
                    // this Id.
                    table.PrimaryKey("PK_Employees", x => x.Id);
                    // With Restrict, a department cannot be deleted while any employee row still
                    // points at it. Employees with a null DepartmentId are not checked against
                    // Departments at all.
                    table.ForeignKey(
                        name: "FK_Employees_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each posting ties one payroll run to one cost centre and to a voucher identified by
            // VoucherId, YearName and VoucherNumber. None of the voucher columns has a foreign
            // key, so the database does not check them against any table. The Reversed columns
            // stay null until they are filled in.
            migrationBuilder.CreateTable(
                name: "PayrollPostings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PayrollRunId = table.Column<int>(type: "INTEGER", nullable: false),
                    CostCentreCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CostCentreName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    VoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    YearName = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PostedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ReversedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReversedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ReversalVoucherNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
                },
                constraints: table =>
                {
                    // Several postings may share a run and cost centre. Only the filtered index
                    // added later limits how many of them can have Status 1.
                    table.PrimaryKey("PK_PayrollPostings", x => x.Id);
                    // Restrict on this key means a run that has any posting, whatever that
                    // posting's status, cannot be deleted. This also blocks the cascade that would
                    // otherwise remove the run's lines and adjustments.
                    table.ForeignKey(
                        name: "FK_PayrollPostings_PayrollRuns_PayrollRunId",
                        column: x => x.PayrollRunId,
                        principalTable: "PayrollRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Attendances is created before AttendanceSessions because each session points at one
            // attendance row. Hours is nullable. ProjectId has no foreign key, so the database
            // accepts any value in it.
            migrationBuilder.CreateTable(
                name: "Attendances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Hours = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: true),
                    Note = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The unique (EmployeeId, Date) index added later is what limits each employee
                    // to one row per date; this key does not.
                    table.PrimaryKey("PK_Attendances", x => x.Id);
                    // Cascade means deleting an employee deletes their attendance rows. Through
                    // the cascade on AttendanceSessions, that delete reaches each attendance's
                    // sessions too.
                    table.ForeignKey(
                        name: "FK_Attendances_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Documents store descriptive metadata and file names only; no column holds the file
            // content. SupersededByDocumentId has no foreign key, so it is not checked against
            // other document rows. FileSize is non-null, so rows without a file must still carry a
            // number.
            migrationBuilder.CreateTable(
                name: "EmployeeDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentType = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    IssueDate = table.Column<DateTime>(type: "date", nullable: true),
                    ValidUntil = table.Column<DateTime>(type: "date", nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    StoredFileName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    IsSuperseded = table.Column<bool>(type: "INTEGER", nullable: false),
                    SupersededUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SupersededByDocumentId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Documents have no SerialNumber column, so the Id is their only identifier.
                    table.PrimaryKey("PK_EmployeeDocuments", x => x.Id);
                    // Deleting an employee removes all of their document rows, both current and
                    // superseded.
                    table.ForeignKey(
                        name: "FK_EmployeeDocuments_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each card belongs to one employee and may point at other cards through CoversCardId
            // and ReplacesCardId. DeactivationReason, DeactivatedDate, TemporaryExpiryDate and
            // ReplacementFee are nullable. CardNumber must be unique across all cards, as enforced
            // by an index below.
            migrationBuilder.CreateTable(
                name: "IdCards",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    CardNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CardType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    IssueDate = table.Column<DateTime>(type: "date", nullable: false),
                    DeactivationReason = table.Column<int>(type: "INTEGER", nullable: true),
                    ReasonNote = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    DeactivatedDate = table.Column<DateTime>(type: "date", nullable: true),
                    CoversCardId = table.Column<int>(type: "INTEGER", nullable: true),
                    ReplacesCardId = table.Column<int>(type: "INTEGER", nullable: true),
                    TemporaryExpiryDate = table.Column<DateTime>(type: "date", nullable: true),
                    ReplacementFee = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Cards have no SerialNumber, so CardNumber, made unique by a later index, is
                    // the only identifier besides Id.
                    table.PrimaryKey("PK_IdCards", x => x.Id);
                    // Deleting an employee cascades to all of their cards, whatever each card's
                    // status.
                    table.ForeignKey(
                        name: "FK_IdCards_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This self-reference is Restrict, so a card cannot be deleted while another
                    // card's CoversCardId still names it. A null CoversCardId is never checked.
                    table.ForeignKey(
                        name: "FK_IdCards_IdCards_CoversCardId",
                        column: x => x.CoversCardId,
                        principalTable: "IdCards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Like CoversCardId, this link blocks deleting a card that another card names
                    // in ReplacesCardId. Both self-references are optional.
                    table.ForeignKey(
                        name: "FK_IdCards_IdCards_ReplacesCardId",
                        column: x => x.ReplacesCardId,
                        principalTable: "IdCards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // FromDate and ToDate use the TEXT column type, not the date type used on PayrollRuns
            // and Attendances. Days is decimal(5,1), so it holds one decimal place: values such as
            // 0.5 or 2.5 fit, and 9999.9 is the largest value the declared type describes. HalfDay
            // and Days are separate columns, and the schema does not tie them together.
            migrationBuilder.CreateTable(
                name: "LeaveRequests",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    LeaveType = table.Column<int>(type: "INTEGER", nullable: false),
                    FromDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ToDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    HalfDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    Days = table.Column<decimal>(type: "decimal(5,1)", precision: 5, scale: 1, nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DecisionNote = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    DecidedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DecidedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The later index on (EmployeeId, FromDate) is not unique, so the database
                    // accepts two requests from one employee starting on the same day.
                    table.PrimaryKey("PK_LeaveRequests", x => x.Id);
                    // Deleting an employee deletes their leave requests, whatever each request's
                    // Status.
                    table.ForeignKey(
                        name: "FK_LeaveRequests_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A payroll line carries its own PayPeriod, PayRate, PtApplicable and DepartmentId
            // alongside the employee's. Later edits to an Employees row therefore do not change
            // existing lines at the database level. DepartmentId here has no foreign key.
            // BasicAmount, the other amounts and NetPay are plain stored columns, so the database
            // does not compute or check how they relate.
            migrationBuilder.CreateTable(
                name: "PayrollLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PayrollRunId = table.Column<int>(type: "INTEGER", nullable: false),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    DepartmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    PayPeriod = table.Column<int>(type: "INTEGER", nullable: false),
                    PayRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Units = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BasicAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    OtherEarnings = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    OtherDeductions = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CardFees = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PtApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProfessionalTax = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    NetPay = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Each line belongs to one run and one employee. The unique index on that
                    // pair, added later, allows only one line per employee in a run.
                    table.PrimaryKey("PK_PayrollLines", x => x.Id);
                    // Deleting an employee deletes their payroll lines in every run, and through
                    // PayrollAdjustments' cascade, those lines' adjustments.
                    table.ForeignKey(
                        name: "FK_PayrollLines_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A second cascade path: deleting a run deletes its lines and their
                    // adjustments. The Restrict on PayrollPostings blocks this whenever the run
                    // has postings.
                    table.ForeignKey(
                        name: "FK_PayrollLines_PayrollRuns_PayrollRunId",
                        column: x => x.PayrollRunId,
                        principalTable: "PayrollRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Salary payments link only to an employee; no column references PayrollRuns or
            // PayrollLines. PeriodStart, PeriodEnd and PaidDate use the TEXT column type. Kind and
            // PaymentMethod are stored as integers.
            migrationBuilder.CreateTable(
                name: "SalaryPayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaidDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Note = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Payments are identified by Id, and a later unique index covers SerialNumber.
                    // Nothing stops two payments for the same employee and period.
                    table.PrimaryKey("PK_SalaryPayments", x => x.Id);
                    // Deleting an employee also deletes their salary payment records.
                    table.ForeignKey(
                        name: "FK_SalaryPayments_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sessions have no SerialNumber and no audit columns. No index makes SessionNumber
            // unique within an attendance, so the database accepts repeated numbers for one
            // AttendanceId. ProjectId has no foreign key.
            migrationBuilder.CreateTable(
                name: "AttendanceSessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AttendanceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    IsPresent = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // A session row is identified only by this key. Its ordering within an
                    // attendance rests on SessionNumber alone.
                    table.PrimaryKey("PK_AttendanceSessions", x => x.Id);
                    // Sessions go when their attendance row goes, so deleting an employee clears
                    // them through two cascades.
                    table.ForeignKey(
                        name: "FK_AttendanceSessions_Attendances_AttendanceId",
                        column: x => x.AttendanceId,
                        principalTable: "Attendances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Adjustments hang off a payroll line. Kind, Amount and Description are required,
            // while IdCardId and SourceKey are optional. IdCardId is indexed later but has no
            // foreign key, so deleting a card leaves any value stored here unchanged.
            migrationBuilder.CreateTable(
                name: "PayrollAdjustments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PayrollLineId = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IdCardId = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceKey = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    // Adjustments have only this key. Nothing stops two rows with the same Kind,
                    // or the same SourceKey, on one line.
                    table.PrimaryKey("PK_PayrollAdjustments", x => x.Id);
                    // Deleting a line deletes its adjustments. This is reached from both employee
                    // and run deletes through PayrollLines' cascades.
                    table.ForeignKey(
                        name: "FK_PayrollAdjustments_PayrollLines_PayrollLineId",
                        column: x => x.PayrollLineId,
                        principalTable: "PayrollLines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The seeding runs after all CreateTable calls because it needs NumberSequences to
            // exist. It adds six keys, each with NextValue 1. The key names match the six tables
            // that carry a unique SerialNumber column: Attendances, Departments, Employees,
            // LeaveRequests, PayrollRuns and SalaryPayments.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "Attendance", 1 },
                    { "Department", 1 },
                    { "Employee", 1 },
                    { "Leave", 1 },
                    { "PayrollRun", 1 },
                    { "SalaryPayment", 1 }
                });

            // This non-unique index serves lookups by date across all employees. The composite
            // index below cannot do that, because its first column is EmployeeId.
            migrationBuilder.CreateIndex(
                name: "IX_Attendances_Date",
                table: "Attendances",
                column: "Date");

            // A second attendance for the same employee and Date is rejected: for employee 5, a
            // second row on a date already used fails. The match is on the stored value, so this
            // means one row per day only when Date is stored without a time part. Because
            // EmployeeId leads, this index also serves lookups by employee, and no separate
            // EmployeeId index is created.
            migrationBuilder.CreateIndex(
                name: "IX_Attendances_EmployeeId_Date",
                table: "Attendances",
                columns: new[] { "EmployeeId", "Date" },
                unique: true);

            // Serial numbers must be distinct across all attendance rows, not only within one
            // employee.
            migrationBuilder.CreateIndex(
                name: "IX_Attendances_SerialNumber",
                table: "Attendances",
                column: "SerialNumber",
                unique: true);

            // Non-unique, because one attendance can have many sessions. It supports loading and
            // cascading sessions by their parent.
            migrationBuilder.CreateIndex(
                name: "IX_AttendanceSessions_AttendanceId",
                table: "AttendanceSessions",
                column: "AttendanceId");

            // Department codes must be unique, and the check is case-sensitive under SQLite's
            // default comparison.
            migrationBuilder.CreateIndex(
                name: "IX_Departments_Code",
                table: "Departments",
                column: "Code",
                unique: true);

            // Department serial numbers are unique on their own, separately from Code.
            migrationBuilder.CreateIndex(
                name: "IX_Departments_SerialNumber",
                table: "Departments",
                column: "SerialNumber",
                unique: true);

            // This index is not unique, so the database allows several non-superseded documents of
            // the same type for one employee. Because EmployeeId leads, the index also covers
            // lookups by employee alone.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeDocuments_EmployeeId_DocumentType_IsSuperseded",
                table: "EmployeeDocuments",
                columns: new[] { "EmployeeId", "DocumentType", "IsSuperseded" });

            // Supports finding the employees of a department, and the Restrict check when a
            // department is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_DepartmentId",
                table: "Employees",
                column: "DepartmentId");

            // Every employee needs a serial number that no other employee row holds.
            migrationBuilder.CreateIndex(
                name: "IX_Employees_SerialNumber",
                table: "Employees",
                column: "SerialNumber",
                unique: true);

            // Drafts are looked up by user and form. Because the index is not unique, several
            // drafts may share both values.
            migrationBuilder.CreateIndex(
                name: "IX_FormDrafts_UserName_FormKey",
                table: "FormDrafts",
                columns: new[] { "UserName", "FormKey" });

            // Card numbers are unique across all cards, whatever their employee or status, so a
            // number can never be issued twice.
            migrationBuilder.CreateIndex(
                name: "IX_IdCards_CardNumber",
                table: "IdCards",
                column: "CardNumber",
                unique: true);

            // Supports the Restrict check on CoversCardId and lookups of the cards that cover a
            // given card.
            migrationBuilder.CreateIndex(
                name: "IX_IdCards_CoversCardId",
                table: "IdCards",
                column: "CoversCardId");

            // The filter limits uniqueness to rows with Status 1. An employee may hold any number
            // of cards with other statuses, but a second card with Status 1 fails on insert or
            // update. For employee 7, one card at Status 1 and two at other values is accepted;
            // setting a second card to 1 is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_IdCards_OneActivePerEmployee",
                table: "IdCards",
                column: "EmployeeId",
                unique: true,
                filter: "[Status] = 1");

            // Supports the Restrict check on ReplacesCardId and lookups of the card that replaced
            // a given card.
            migrationBuilder.CreateIndex(
                name: "IX_IdCards_ReplacesCardId",
                table: "IdCards",
                column: "ReplacesCardId");

            // Not unique, so overlapping requests or requests with the same start are not blocked
            // by the database. EmployeeId leads, so lookups by employee use it too.
            migrationBuilder.CreateIndex(
                name: "IX_LeaveRequests_EmployeeId_FromDate",
                table: "LeaveRequests",
                columns: new[] { "EmployeeId", "FromDate" });

            // Leave request serials are unique table-wide.
            migrationBuilder.CreateIndex(
                name: "IX_LeaveRequests_SerialNumber",
                table: "LeaveRequests",
                column: "SerialNumber",
                unique: true);

            // Indexed for lookups from a card to its adjustments, even though no foreign key
            // enforces the link.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollAdjustments_IdCardId",
                table: "PayrollAdjustments",
                column: "IdCardId");

            // Supports loading a line's adjustments and the cascade delete from PayrollLines.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollAdjustments_PayrollLineId",
                table: "PayrollAdjustments",
                column: "PayrollLineId");

            // Needed separately because the unique index below leads with PayrollRunId and so does
            // not serve lookups by employee alone.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollLines_EmployeeId",
                table: "PayrollLines",
                column: "EmployeeId");

            // An employee can appear at most once in a run. Adding a second line for the same run
            // and employee fails.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollLines_PayrollRunId_EmployeeId",
                table: "PayrollLines",
                columns: new[] { "PayrollRunId", "EmployeeId" },
                unique: true);

            // Within one run and cost centre, only one posting may have Status 1, and postings
            // with any other status are not counted. So run 3 with cost centre A may hold many
            // rows, but only one of them at Status 1.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollPostings_OneLivePerCentre",
                table: "PayrollPostings",
                columns: new[] { "PayrollRunId", "CostCentreCode" },
                unique: true,
                filter: "[Status] = 1");

            // No two payroll runs can start on the same PeriodStart. The check compares stored
            // values, so it only matches runs whose start is stored identically.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_PeriodStart",
                table: "PayrollRuns",
                column: "PeriodStart",
                unique: true);

            // Payroll run serial numbers are unique independently of PeriodStart.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_SerialNumber",
                table: "PayrollRuns",
                column: "SerialNumber",
                unique: true);

            // Two slabs cannot share a FromGross. This keeps each lower bound distinct but does
            // not stop gaps or ordering problems between slabs.
            migrationBuilder.CreateIndex(
                name: "IX_ProfessionalTaxSlabs_FromGross",
                table: "ProfessionalTaxSlabs",
                column: "FromGross",
                unique: true);

            // Non-unique, since an employee has many payments. It supports per-employee lookups
            // and the cascade from Employees.
            migrationBuilder.CreateIndex(
                name: "IX_SalaryPayments_EmployeeId",
                table: "SalaryPayments",
                column: "EmployeeId");

            // Salary payment serials are unique, and this is the last index Up creates.
            migrationBuilder.CreateIndex(
                name: "IX_SalaryPayments_SerialNumber",
                table: "SalaryPayments",
                column: "SerialNumber",
                unique: true);
        }
    }
}
