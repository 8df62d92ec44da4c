/*
 * Builds the complete first SQLite schema of the education database in one Up pass. Tables with no
 * foreign keys come first, then tables that point at them, and finally the student-level records
 * such as attendance, invoices, marks and refunds, so every foreign key names a table created
 * earlier in the same method. After the tables, it seeds the NumberSequences counters and then
 * builds the indexes: one per foreign key column, and a unique one on each SerialNumber column.
 * Cascading deletes reach only a few child tables. Every other reference is Restrict or the
 * builder's default NoAction, so the database refuses to delete a parent row that is still
 * referenced.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Education.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AcademicYears has no foreign keys and is created first. Exams, Applications,
            // FeeStructures, Students, FeeInvoices and StudentYears all point back at it with
            // Restrict, so a year cannot be removed while any of them still names it. StartDate
            // and EndDate are TEXT because the SQLite provider stores DateTime values as text, and
            // no check keeps EndDate after StartDate. IsActive and IsCurrent are separate flags,
            // and nothing in the schema limits how many rows carry IsCurrent.
            migrationBuilder.CreateTable(
                name: "AcademicYears",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCurrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Id is declared INTEGER and made the primary key, so SQLite treats it as an
                    // alias of the rowid. The Sqlite:Autoincrement annotation on it makes SQLite
                    // add AUTOINCREMENT, so an Id freed by deleting a row is never handed out
                    // again, even if it was the largest.
                    table.PrimaryKey("PK_AcademicYears", x => x.Id);
                });

            // Books stands alone and ends with the audit block shared by most tables here. That
            // block has SerialNumber (required, up to 30 characters, made unique by an index near
            // the end of Up), a required CreatedUtc, and nullable UpdatedUtc, CreatedBy and
            // UpdatedBy. TotalCopies is a plain integer with no check constraint. Price is
            // declared decimal(18,2); SQLite gives such a column numeric affinity and does not
            // hold values to the declared precision or scale.
            migrationBuilder.CreateTable(
                name: "Books",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Author = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Isbn = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Publisher = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Category = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ShelfLocation = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    TotalCopies = table.Column<int>(type: "INTEGER", nullable: false),
                    Price = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // CreatedUtc is NOT NULL and none of the audit columns has a default value, so
                    // every insert into Books, or any table with the same block, must supply
                    // CreatedUtc itself.
                    table.PrimaryKey("PK_Books", x => x.Id);
                });

            // Departments holds a short Code and a Name. Only SerialNumber gets a unique index, so
            // two departments may share the same Code or Name. Classes and Teachers reference this
            // table through nullable DepartmentId columns that use the builder's default delete
            // action.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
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
                    table.PrimaryKey("PK_Departments", x => x.Id);
                });

            // Kind is stored as a bare INTEGER with no check constraint, so any whole number is
            // accepted. FeeStructures and FeeInvoiceLines reference a category with Restrict, so a
            // category used by any fee structure or invoice line cannot be deleted.
            migrationBuilder.CreateTable(
                name: "FeeCategories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeCategories", x => x.Id);
                });

            // FormDrafts keeps saved form contents as a single Json text column with no length
            // limit, labelled by UserName, FormKey and Label. It has neither the audit block nor a
            // SerialNumber; SavedUtc alone records when the draft was written. The index built
            // later on UserName and FormKey is not unique, so one user may hold several drafts of
            // the same form.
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
                    table.PrimaryKey("PK_FormDrafts", x => x.Id);
                });

            // GradeBands pairs a Grade label of up to 10 characters with a required MinPercent and
            // an optional Remark. No column stores an upper bound, and no index makes Grade or
            // MinPercent unique, so two bands may carry the same threshold. The table has no audit
            // columns and no SerialNumber.
            migrationBuilder.CreateTable(
                name: "GradeBands",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Grade = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    MinPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    Remark = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GradeBands", x => x.Id);
                });

            // NumberSequences uses its string Key as the primary key instead of an integer Id, so
            // each key appears at most once, with NextValue as the single integer stored against
            // it. There is no Autoincrement annotation because there is no numeric key. The table
            // is filled by the InsertData call that follows the last CreateTable.
            migrationBuilder.CreateTable(
                name: "NumberSequences",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NextValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // With Key as the primary key, inserting a key that already exists fails with
                    // a constraint error. The seed block below therefore lists each key exactly
                    // once, and the migration that later adds EduParent relies on the same rule.
                    table.PrimaryKey("PK_NumberSequences", x => x.Key);
                });

            // Postings stores SourceKind, SourceId and SourceSerial next to VoucherId,
            // VoucherNumber and VoucherDate, together with YearName, Amount, Fingerprint, Status
            // and the posting time and user. SourceId and VoucherId are plain integers with no
            // foreign key, so the database does not check that either number matches a row
            // anywhere. ReversalVoucherNumber is the only optional reference column. No index of
            // any kind is created on Postings, so the primary key is its only uniqueness rule.
            migrationBuilder.CreateTable(
                name: "Postings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SourceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceSerial = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    YearName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    VoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReversalVoucherNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PostedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Postings", x => x.Id);
                });

            // Rooms keeps Capacity, SeatRows and SeatColumns as three required integers with no
            // check relating them. A room with 5 rows and 6 columns gives 30 grid positions
            // whatever Capacity holds. IsExamHall, like every bool column in this schema, is an
            // INTEGER that the provider writes as 0 or 1. Assets, TimetableSlots and HallSeats
            // reference rooms through foreign keys. Sections carry a RoomId with no foreign key.
            migrationBuilder.CreateTable(
                name: "Rooms",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Block = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Capacity = table.Column<int>(type: "INTEGER", nullable: false),
                    IsExamHall = table.Column<bool>(type: "INTEGER", nullable: false),
                    SeatRows = table.Column<int>(type: "INTEGER", nullable: false),
                    SeatColumns = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Rooms", x => x.Id);
                });

            // Routes stores DistanceKm and MonthlyFee as required decimal(18,2) values, plus
            // optional start and end point texts of up to 150 characters. Vehicles point at a
            // route through a nullable RouteId that uses the default delete action.
            // StudentTransports point at it through a required RouteId with Restrict.
            migrationBuilder.CreateTable(
                name: "Routes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    StartPoint = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    EndPoint = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    DistanceKm = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    MonthlyFee = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Routes", x => x.Id);
                });

            // Settings holds fine rates, library loan days, a pass percentage, several flags and
            // the ledger head codes in one row shape, with no audit block and no SerialNumber.
            // Every column except BankHeadCode is NOT NULL without a default, so an inserted row
            // must supply all of them. The AddParentsPeriodAttendanceAndFinePayments migration
            // later adds PeriodWiseAttendance here as a NOT NULL boolean with default false, so
            // rows that exist before it take false.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LateFinePerDay = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LateFineMax = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LibraryFinePerDay = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LibraryLoanDays = table.Column<int>(type: "INTEGER", nullable: false),
                    PassPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    HallTicketNeedsExamFee = table.Column<bool>(type: "INTEGER", nullable: false),
                    MixClassesInHall = table.Column<bool>(type: "INTEGER", nullable: false),
                    BankHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    AutoPost = table.Column<bool>(type: "INTEGER", nullable: false),
                    CashHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ReceivableHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DepositHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    FeeIncomeHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    FineIncomeHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Subjects keeps SubjectType as an integer and IsElective as a flag, with a Code that
            // has no unique index. ExamPapers, ClassSubjects and TimetableSlots reference subjects
            // through required SubjectId columns with Restrict. PeriodAttendances, added by a
            // later migration, references them through a nullable SubjectId with the default
            // action.
            migrationBuilder.CreateTable(
                name: "Subjects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SubjectType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsElective = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Subjects", x => x.Id);
                });

            // Vendors has Name as its only required detail; the contact fields, address and Gstin
            // are optional. The maxLength values here, such as 15 for Gstin, live only in the
            // model metadata, because SQLite does not enforce lengths on a TEXT column. Assets
            // point at a vendor through a nullable VendorId.
            migrationBuilder.CreateTable(
                name: "Vendors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    ContactPerson = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vendors", x => x.Id);
                });

            // Exams is the first table with a foreign key, and it comes after the AcademicYears
            // table it names. StartDate is required while EndDate may stay null, and ExamFee is a
            // required decimal(18,2) amount. IsFinal, IsActive and IsPublished are independent
            // flags, so the schema allows any combination of them.
            migrationBuilder.CreateTable(
                name: "Exams",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ExamType = table.Column<int>(type: "INTEGER", nullable: false),
                    AcademicYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExamFee = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsFinal = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPublished = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Exams", x => x.Id);
                    // With Restrict, the database refuses at once to delete an academic year that
                    // any exam still names, instead of removing those exams with it.
                    table.ForeignKey(
                        name: "FK_Exams_AcademicYears_AcademicYearId",
                        column: x => x.AcademicYearId,
                        principalTable: "AcademicYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Classes may belong to a department. NextClassId is a nullable integer that names
            // another class but has no foreign key and no index, so the database accepts a value
            // that matches no row. Level is a required integer with no constraint on it.
            // Applications, ExamPapers, FeeStructures, Notices, Sections, ClassSubjects, Students,
            // TimetableSlots and StudentYears all reference this table.
            migrationBuilder.CreateTable(
                name: "Classes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DepartmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    NextClassId = table.Column<int>(type: "INTEGER", nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Level = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Classes", x => x.Id);
                    // With no onDelete argument, the builder uses ReferentialAction.NoAction. For
                    // a single delete statement, SQLite then rejects removing a department that a
                    // class still points at, much as Restrict would. A null DepartmentId is never
                    // checked, so a class without a department is allowed.
                    table.ForeignKey(
                        name: "FK_Classes_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                });

            // Teachers keeps StaffType as an integer and an optional DepartmentId tied to
            // Departments. EmployeeId is a nullable integer with no foreign key and no index, so
            // it is stored without any check. ClassSubjects and TimetableSlots reference teachers
            // through nullable TeacherId columns with the default delete action.
            migrationBuilder.CreateTable(
                name: "Teachers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StaffType = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Designation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Qualification = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    DepartmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Teachers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Teachers_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                });

            // RegistrationNumber is required and capped at 20 characters in the model, but no
            // unique index covers it, so two vehicles may be saved with the same number; only
            // SerialNumber is unique. Capacity is a required integer with no check against any
            // route or transport row.
            migrationBuilder.CreateTable(
                name: "Vehicles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RegistrationNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Model = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Capacity = table.Column<int>(type: "INTEGER", nullable: false),
                    DriverName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DriverPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    RouteId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vehicles", x => x.Id);
                    // A vehicle may exist without a route. Once RouteId is set, deleting that
                    // route is refused while the vehicle still names it.
                    table.ForeignKey(
                        name: "FK_Vehicles_Routes_RouteId",
                        column: x => x.RouteId,
                        principalTable: "Routes",
                        principalColumn: "Id");
                });

            // Assets link optionally to a Vendor and to a Room, and both foreign keys use the
            // default delete action. Neither the vendor nor the room can be removed while an asset
            // points to it, but a null in either column is never checked. Condition is a required
            // integer, and PurchasePrice is required even when PurchaseDate is null.
            migrationBuilder.CreateTable(
                name: "Assets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Category = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    PurchaseDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    VendorId = table.Column<int>(type: "INTEGER", nullable: true),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: true),
                    Condition = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Assets", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Assets_Rooms_RoomId",
                        column: x => x.RoomId,
                        principalTable: "Rooms",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Assets_Vendors_VendorId",
                        column: x => x.VendorId,
                        principalTable: "Vendors",
                        principalColumn: "Id");
                });

            // Applications require an academic year, a class and the guardian's name, phone and
            // relation, while the applicant's own contact details stay optional. StudentId and
            // AdmissionNumber are nullable, and StudentId has no foreign key, so any student
            // number written here is not checked. Students carries its own unchecked ApplicationId
            // in the other direction. Status, DecisionDate and DecisionBy sit side by side, with
            // no constraint tying them together.
            migrationBuilder.CreateTable(
                name: "Applications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ApplicationDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    AcademicYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    DateOfBirth = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Gender = table.Column<int>(type: "INTEGER", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    GuardianName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    GuardianPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    GuardianRelation = table.Column<int>(type: "INTEGER", nullable: false),
                    PreviousSchool = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    PreviousClass = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    DecisionDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DecisionBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: true),
                    AdmissionNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Applications", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Applications_AcademicYears_AcademicYearId",
                        column: x => x.AcademicYearId,
                        principalTable: "AcademicYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Both Applications references use Restrict, so neither the class nor the
                    // academic year of an application can be deleted while the application
                    // remains.
                    table.ForeignKey(
                        name: "FK_Applications_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ExamPapers ties one exam to a class and a subject and adds a date, a Session
            // integer, an optional StartTime of at most five characters, a duration in minutes,
            // and both MaxMarks and PassingMarks. No check relates PassingMarks to MaxMarks: a
            // paper with MaxMarks 100 and PassingMarks 35 is accepted, and so is one with the
            // numbers swapped. No unique index stops the same exam, class and subject from being
            // entered twice.
            migrationBuilder.CreateTable(
                name: "ExamPapers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExamId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    SubjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExamDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Session = table.Column<int>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", maxLength: 5, nullable: true),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxMarks = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PassingMarks = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExamPapers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ExamPapers_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade means deleting an exam also deletes its papers. Marks and HallSeats
                    // reference ExamPapers with Restrict, though, so the whole delete fails if any
                    // paper has a mark or a seat row. Exam 3 with one marked paper cannot be
                    // deleted until that mark row is gone. HallSeats also reference Exams directly
                    // with Restrict.
                    table.ForeignKey(
                        name: "FK_ExamPapers_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ExamPapers_Subjects_SubjectId",
                        column: x => x.SubjectId,
                        principalTable: "Subjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // FeeStructures sets an Amount for a year, class and fee category, with a Frequency
            // integer and a required DueDate. All three references use Restrict. No unique index
            // covers the year, class and category combination, so the same category can be priced
            // twice for one class in one year.
            migrationBuilder.CreateTable(
                name: "FeeStructures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AcademicYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    FeeCategoryId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeStructures", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FeeStructures_AcademicYears_AcademicYearId",
                        column: x => x.AcademicYearId,
                        principalTable: "AcademicYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_FeeStructures_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_FeeStructures_FeeCategories_FeeCategoryId",
                        column: x => x.FeeCategoryId,
                        principalTable: "FeeCategories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Notices may target a single class through a nullable ClassId; a null value leaves
            // the foreign key unchecked. Message allows up to 2000 characters, the longest limit
            // in this schema apart from the unbounded FormDrafts.Json. ShowUntil is optional, and
            // no check keeps it after ShowFrom.
            migrationBuilder.CreateTable(
                name: "Notices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    ShowFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ShowUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsPublished = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Notices_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id");
                });

            // Sections belong to a required class. RoomId is a nullable integer with no foreign
            // key and no index, so it is not checked against Rooms. Sections have no SerialNumber
            // or audit columns. Name is capped at 20 characters, and SortOrder is a plain required
            // integer.
            migrationBuilder.CreateTable(
                name: "Sections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: true),
                    Capacity = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sections", x => x.Id);
                    // Cascade removes a class's sections when the class is deleted. But Students
                    // reference Classes with Restrict and Sections with the default action, and
                    // TimetableSlots reference Classes with Restrict. So a class with students or
                    // timetable slots cannot be deleted, and neither can a section that students
                    // still name.
                    table.ForeignKey(
                        name: "FK_Sections_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ClassSubjects attaches a subject to a class with an optional teacher, PeriodsPerWeek
            // and SortOrder, and has no SerialNumber. ClassId and SubjectId get separate,
            // non-unique indexes, so the database accepts the same subject attached to one class
            // twice.
            migrationBuilder.CreateTable(
                name: "ClassSubjects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    SubjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    TeacherId = table.Column<int>(type: "INTEGER", nullable: true),
                    PeriodsPerWeek = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClassSubjects", x => x.Id);
                    // Like Sections, these rows go with their class when it is deleted. The
                    // Restrict reference to Subjects below still blocks deleting a subject that
                    // any class uses.
                    table.ForeignKey(
                        name: "FK_ClassSubjects_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ClassSubjects_Subjects_SubjectId",
                        column: x => x.SubjectId,
                        principalTable: "Subjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // TeacherId is optional and uses the default action: a teacher named here
                    // cannot be deleted until the column is cleared or the row removed.
                    table.ForeignKey(
                        name: "FK_ClassSubjects_Teachers_TeacherId",
                        column: x => x.TeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id");
                });

            // Students is the table most others hang from. Attendances, BookIssues,
            // CautionDeposits, Certificates, FeeInvoices, HallSeats, Marks, NoDueCertificates,
            // StudentTransports, StudentYears, FeeReceipts and DepositRefunds all reference it
            // with Restrict, so a student with any such row cannot be deleted. ClassId and
            // AcademicYearId are required, while SectionId is optional. GuardianName and
            // GuardianPhone are required, and FatherName and MotherName are optional.
            // ConcessionPercent is required with no range check, and ApplicationId is an unchecked
            // nullable integer.
            migrationBuilder.CreateTable(
                name: "Students",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    DateOfBirth = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Gender = table.Column<int>(type: "INTEGER", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    BloodGroup = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    Nationality = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    GuardianName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    GuardianPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    FatherName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    MotherName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    GuardianRelation = table.Column<int>(type: "INTEGER", nullable: false),
                    RollNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    AdmissionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    AcademicYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConcessionPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    ConcessionReason = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    LeftDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApplicationId = table.Column<int>(type: "INTEGER", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // As in the other tables, Id is the rowid alias with AUTOINCREMENT. It is the
                    // value every student-level table stores in its StudentId column.
                    table.PrimaryKey("PK_Students", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Students_AcademicYears_AcademicYearId",
                        column: x => x.AcademicYearId,
                        principalTable: "AcademicYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Students_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // SectionId and ClassId are checked against their own tables separately; no
                    // constraint ties the section to the same class the student row names.
                    table.ForeignKey(
                        name: "FK_Students_Sections_SectionId",
                        column: x => x.SectionId,
                        principalTable: "Sections",
                        principalColumn: "Id");
                });

            // TimetableSlots places one subject for a class, and optionally a section, teacher and
            // room, at a Day and PeriodNumber. StartTime and EndTime are required texts of at most
            // five characters. No unique index covers class and period, or teacher and period, or
            // room and period, so the database does not stop two slots from landing on the same
            // period. Unlike Sections and ClassSubjects, slots reference Classes with Restrict
            // rather than Cascade.
            migrationBuilder.CreateTable(
                name: "TimetableSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    SubjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    TeacherId = table.Column<int>(type: "INTEGER", nullable: true),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: true),
                    Day = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false),
                    EndTime = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TimetableSlots", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TimetableSlots_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TimetableSlots_Rooms_RoomId",
                        column: x => x.RoomId,
                        principalTable: "Rooms",
                        principalColumn: "Id");
                    // SectionId, RoomId and TeacherId here use the default delete action. A
                    // referenced section, room or teacher cannot be deleted until the slot is
                    // removed or that column is set to null.
                    table.ForeignKey(
                        name: "FK_TimetableSlots_Sections_SectionId",
                        column: x => x.SectionId,
                        principalTable: "Sections",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TimetableSlots_Subjects_SubjectId",
                        column: x => x.SubjectId,
                        principalTable: "Subjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TimetableSlots_Teachers_TeacherId",
                        column: x => x.TeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id");
                });

            // Attendances keeps one status per student per Date value, enforced by the unique
            // index on StudentId and Date further down. Only StudentId has a foreign key, with
            // Restrict. ClassId and SectionId are plain integers with no foreign keys and no
            // indexes, so a class or section written here is never checked. A later migration adds
            // PeriodAttendances with the same layout plus PeriodNumber.
            migrationBuilder.CreateTable(
                name: "Attendances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    MarkedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    MarkedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Attendances", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Attendances_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // BookIssues records one loan of one book to one student, with IssueDate, DueDate and
            // a nullable ReturnDate. FineAmount is required, and FinePaid and FineWaived are
            // separate flags with no rule between them. The
            // AddParentsPeriodAttendanceAndFinePayments migration later adds nullable FinePaidOn
            // and FinePayMode columns, so issues made before it carry null in both. No constraint
            // relates the number of open loans to Books.TotalCopies.
            migrationBuilder.CreateTable(
                name: "BookIssues",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BookId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    IssueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReturnDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    FineAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    FinePaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    FineWaived = table.Column<bool>(type: "INTEGER", nullable: false),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BookIssues", x => x.Id);
                    // Restrict means a book with any issue row, returned or not, cannot be deleted
                    // while that row exists.
                    table.ForeignKey(
                        name: "FK_BookIssues_Books_BookId",
                        column: x => x.BookId,
                        principalTable: "Books",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_BookIssues_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CautionDeposits stores one required Amount per row, with a PaymentMode integer and
            // an optional PaymentReference. StudentId has a non-unique index, so a student may
            // hold several deposit rows. DepositRefunds, created last, carries no foreign key to
            // this table; refunds link to a student and a no-due certificate instead.
            migrationBuilder.CreateTable(
                name: "CautionDeposits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    DepositDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CautionDeposits", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CautionDeposits_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Certificates covers several kinds through the integer Kind column. Each certificate
            // is tied to a student and optionally to an exam. ClassName is free text of up to 120
            // characters, not a ClassId, so it keeps whatever was written even if a class row
            // changes later. LeavingDate, Reason, Conduct, Remarks and IssuedBy are all optional.
            migrationBuilder.CreateTable(
                name: "Certificates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExamId = table.Column<int>(type: "INTEGER", nullable: true),
                    IssueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClassName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    LeavingDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Conduct = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IssuedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Certificates", x => x.Id);
                    // ExamId is optional. When it is set, the exam cannot be deleted while this
                    // certificate points to it, through the default delete action.
                    table.ForeignKey(
                        name: "FK_Certificates_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Certificates_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // FeeInvoices stores TotalAmount, ConcessionAmount, FineAmount, FineWaived, NetAmount
            // and PaidAmount as six required decimals, and no column or constraint computes
            // NetAmount or checks it against the others. FineWaived here is an amount, unlike the
            // boolean of the same name in BookIssues. ExamId is optional, Period is free text of
            // up to 60 characters, and Status is a plain integer.
            migrationBuilder.CreateTable(
                name: "FeeInvoices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    AcademicYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExamId = table.Column<int>(type: "INTEGER", nullable: true),
                    Period = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    InvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ConcessionAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    FineAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    FineWaived = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    FineWaiverReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    NetAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaidAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeInvoices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FeeInvoices_AcademicYears_AcademicYearId",
                        column: x => x.AcademicYearId,
                        principalTable: "AcademicYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // An exam that any invoice names cannot be deleted through the default action.
                    // Invoices with a null ExamId are not affected.
                    table.ForeignKey(
                        name: "FK_FeeInvoices_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_FeeInvoices_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // HallSeats places a student at a SeatNumber, SeatRow and SeatColumn in a room, for
            // one exam date and Session, tied to the exam and to a paper. No unique index covers
            // room, date, session and seat, or student, date and session. So the database blocks
            // neither two students sharing a seat nor one student holding two seats in the same
            // session.
            migrationBuilder.CreateTable(
                name: "HallSeats",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExamId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExamDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Session = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExamPaperId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeatNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    SeatRow = table.Column<int>(type: "INTEGER", nullable: false),
                    SeatColumn = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HallSeats", x => x.Id);
                    // The row stores both ExamId and ExamPaperId, and the schema does not check
                    // that the paper belongs to the same exam. A row with ExamId 2 and a paper of
                    // exam 5 is accepted.
                    table.ForeignKey(
                        name: "FK_HallSeats_ExamPapers_ExamPaperId",
                        column: x => x.ExamPaperId,
                        principalTable: "ExamPapers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_HallSeats_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on RoomId keeps any room that has seating rows from being deleted,
                    // even when Rooms.IsExamHall is false.
                    table.ForeignKey(
                        name: "FK_HallSeats_Rooms_RoomId",
                        column: x => x.RoomId,
                        principalTable: "Rooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_HallSeats_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Marks holds one row per student per paper, enforced by the unique index on
            // ExamPaperId and StudentId. MarksObtained is nullable and IsAbsent is a separate
            // flag. The database accepts a row with both a mark and IsAbsent set, and does not
            // compare the mark with the paper's MaxMarks.
            migrationBuilder.CreateTable(
                name: "Marks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExamPaperId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    MarksObtained = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    IsAbsent = table.Column<bool>(type: "INTEGER", nullable: false),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Marks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Marks_ExamPapers_ExamPaperId",
                        column: x => x.ExamPaperId,
                        principalTable: "ExamPapers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Marks_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // NoDueCertificates issues a clearance for a student, with DuesAdjusted as a required
            // amount and DuesNote as optional text. StudentId has a non-unique index, so a student
            // may receive more than one certificate.
            migrationBuilder.CreateTable(
                name: "NoDueCertificates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    IssueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DuesNote = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    DuesAdjusted = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IssuedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NoDueCertificates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NoDueCertificates_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // StudentTransports assigns a student to a required route and an optional vehicle,
            // starting FromDate. There is no end-date column, only an IsActive flag. StudentId has
            // a non-unique index, so several rows, active or not, may exist for one student.
            // Nothing checks that the chosen vehicle's RouteId matches the row's RouteId.
            migrationBuilder.CreateTable(
                name: "StudentTransports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    RouteId = table.Column<int>(type: "INTEGER", nullable: false),
                    VehicleId = table.Column<int>(type: "INTEGER", nullable: true),
                    PickupPoint = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    FromDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentTransports", x => x.Id);
                    // Restrict on RouteId keeps a route from being deleted while any transport
                    // row, active or inactive, still names it.
                    table.ForeignKey(
                        name: "FK_StudentTransports_Routes_RouteId",
                        column: x => x.RouteId,
                        principalTable: "Routes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StudentTransports_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // VehicleId is optional and uses the default action, so a vehicle stays
                    // undeletable while a transport row points to it.
                    table.ForeignKey(
                        name: "FK_StudentTransports_Vehicles_VehicleId",
                        column: x => x.VehicleId,
                        principalTable: "Vehicles",
                        principalColumn: "Id");
                });

            // StudentYears holds a student's class, optional section and roll number for one
            // academic year, plus a Result integer. It has no audit columns. No unique index
            // covers StudentId and AcademicYearId, so two rows may exist for the same student and
            // year. SectionId has no foreign key here, unlike the other three references.
            migrationBuilder.CreateTable(
                name: "StudentYears",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    AcademicYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassId = table.Column<int>(type: "INTEGER", nullable: false),
                    SectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    RollNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Result = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StudentYears", x => x.Id);
                    // All three references on StudentYears use Restrict, so a year, class or
                    // student named in any row here cannot be deleted.
                    table.ForeignKey(
                        name: "FK_StudentYears_AcademicYears_AcademicYearId",
                        column: x => x.AcademicYearId,
                        principalTable: "AcademicYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StudentYears_Classes_ClassId",
                        column: x => x.ClassId,
                        principalTable: "Classes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StudentYears_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // FeeInvoiceLines splits an invoice into amounts per fee category, each with its own
            // Concession and SortOrder. No constraint keeps the lines in step with the invoice:
            // for lines of 500 and 300, the database accepts any TotalAmount on the parent row.
            migrationBuilder.CreateTable(
                name: "FeeInvoiceLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FeeInvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    FeeCategoryId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Concession = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeInvoiceLines", x => x.Id);
                    // Restrict on FeeCategoryId keeps a category in place while any invoice line
                    // uses it, whatever happens to the invoice's Status.
                    table.ForeignKey(
                        name: "FK_FeeInvoiceLines_FeeCategories_FeeCategoryId",
                        column: x => x.FeeCategoryId,
                        principalTable: "FeeCategories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade deletes an invoice's lines with the invoice. But FeeReceipts
                    // reference FeeInvoices with Restrict, so an invoice with any receipt,
                    // cancelled or not, cannot be deleted at all.
                    table.ForeignKey(
                        name: "FK_FeeInvoiceLines_FeeInvoices_FeeInvoiceId",
                        column: x => x.FeeInvoiceId,
                        principalTable: "FeeInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FeeReceipts records payments against one invoice and stores the StudentId again. The
            // schema does not check that this StudentId matches the invoice's own StudentId.
            // Cancellation is the IsCancelled flag with an optional CancelReason; no column
            // records who cancelled the receipt or when.
            migrationBuilder.CreateTable(
                name: "FeeReceipts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FeeInvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReceiptDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    IsCancelled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CancelReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeReceipts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FeeReceipts_FeeInvoices_FeeInvoiceId",
                        column: x => x.FeeInvoiceId,
                        principalTable: "FeeInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on StudentId adds a second block: a student with receipts cannot be
                    // deleted, even if the related invoices were gone.
                    table.ForeignKey(
                        name: "FK_FeeReceipts_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // DepositRefunds keeps DepositAmount, DuesAdjusted, OtherDeduction and RefundAmount as
            // separate required decimals with no computed relation. For a deposit of 5000 with
            // 1200 in dues and 300 in other deductions, the database accepts whatever RefundAmount
            // is written, 3500 or not. NoDueCertificateId is required, so a refund row cannot be
            // saved without an existing no-due certificate.
            migrationBuilder.CreateTable(
                name: "DepositRefunds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    NoDueCertificateId = table.Column<int>(type: "INTEGER", nullable: false),
                    RefundDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DepositAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DuesAdjusted = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    OtherDeduction = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DeductionReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    RefundAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DepositRefunds", x => x.Id);
                    // Both references use Restrict, so neither the no-due certificate nor the
                    // student can be deleted while this refund row remains.
                    table.ForeignKey(
                        name: "FK_DepositRefunds_NoDueCertificates_NoDueCertificateId",
                        column: x => x.NoDueCertificateId,
                        principalTable: "NoDueCertificates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DepositRefunds_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Seeds one NumberSequences row per key in a single multi-row insert, each starting at
            // NextValue 1. Because Key is the primary key, any key repeated in this list would
            // make the insert fail. The rows go in after every table exists and before the
            // indexes, so the only uniqueness rule on NumberSequences at this point is its primary
            // key. The later migration adds EduParent the same way and deletes it in its Down.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "EduAcademicYear", 1 },
                    { "EduApplication", 1 },
                    { "EduAsset", 1 },
                    { "EduBook", 1 },
                    { "EduBookIssue", 1 },
                    { "EduCautionDeposit", 1 },
                    { "EduClass", 1 },
                    { "EduConductCertificate", 1 },
                    { "EduDepartment", 1 },
                    { "EduDepositRefund", 1 },
                    { "EduExam", 1 },
                    { "EduFeeCategory", 1 },
                    { "EduFeeInvoice", 1 },
                    { "EduFeeReceipt", 1 },
                    { "EduFeeStructure", 1 },
                    { "EduHallTicket", 1 },
                    { "EduMarkSheet", 1 },
                    { "EduNoDue", 1 },
                    { "EduNotice", 1 },
                    { "EduProvisionalCertificate", 1 },
                    { "EduRoom", 1 },
                    { "EduRoute", 1 },
                    { "EduStudent", 1 },
                    { "EduStudentTransport", 1 },
                    { "EduSubject", 1 },
                    { "EduTeacher", 1 },
                    { "EduTimetable", 1 },
                    { "EduTransferCertificate", 1 },
                    { "EduVehicle", 1 },
                    { "EduVendor", 1 }
                });

            // From here on, every SerialNumber column gets a unique index, so inserting or
            // updating a row to a serial already used in the same table fails. The indexes are per
            // table, so two different tables may hold the same serial. SQLite lets NULLs repeat in
            // a unique index, but SerialNumber is NOT NULL everywhere, so every row takes part.
            migrationBuilder.CreateIndex(
                name: "IX_AcademicYears_SerialNumber",
                table: "AcademicYears",
                column: "SerialNumber",
                unique: true);

            // Indexes on a single foreign key column, like this one, are not unique. Besides
            // speeding lookups, they let SQLite find child rows quickly when it checks a parent
            // delete or key change.
            migrationBuilder.CreateIndex(
                name: "IX_Applications_AcademicYearId",
                table: "Applications",
                column: "AcademicYearId");

            migrationBuilder.CreateIndex(
                name: "IX_Applications_ClassId",
                table: "Applications",
                column: "ClassId");

            // The unique serial index on Applications works the same way for applications that
            // never become students.
            migrationBuilder.CreateIndex(
                name: "IX_Applications_SerialNumber",
                table: "Applications",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Assets_RoomId",
                table: "Assets",
                column: "RoomId");

            migrationBuilder.CreateIndex(
                name: "IX_Assets_SerialNumber",
                table: "Assets",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Assets_VendorId",
                table: "Assets",
                column: "VendorId");

            // Unique on StudentId and Date. DateTime is stored as TEXT, so two values count as
            // equal only when their full text matches, including the time of day. Repeating the
            // exact Date for student 12 fails, but two entries on the same day with different
            // times are both accepted. The leading StudentId column also serves the foreign key
            // lookup, so no separate StudentId index is built for this table.
            migrationBuilder.CreateIndex(
                name: "IX_Attendances_StudentId_Date",
                table: "Attendances",
                columns: new[] { "StudentId", "Date" },
                unique: true);

            // Lets SQLite find a book's issue rows when the Restrict check runs on deleting a
            // book.
            migrationBuilder.CreateIndex(
                name: "IX_BookIssues_BookId",
                table: "BookIssues",
                column: "BookId");

            migrationBuilder.CreateIndex(
                name: "IX_BookIssues_SerialNumber",
                table: "BookIssues",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_BookIssues_StudentId",
                table: "BookIssues",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_Books_SerialNumber",
                table: "Books",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CautionDeposits_SerialNumber",
                table: "CautionDeposits",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CautionDeposits_StudentId",
                table: "CautionDeposits",
                column: "StudentId");

            // ExamId is nullable, but it still gets an ordinary index. Rows with null are stored
            // in it together and never match an exam.
            migrationBuilder.CreateIndex(
                name: "IX_Certificates_ExamId",
                table: "Certificates",
                column: "ExamId");

            migrationBuilder.CreateIndex(
                name: "IX_Certificates_SerialNumber",
                table: "Certificates",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Certificates_StudentId",
                table: "Certificates",
                column: "StudentId");

            // Classes gets an index on DepartmentId but none on NextClassId, since that column has
            // no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Classes_DepartmentId",
                table: "Classes",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_Classes_SerialNumber",
                table: "Classes",
                column: "SerialNumber",
                unique: true);

            // This index is what SQLite uses to find the rows to remove when a class delete
            // cascades into ClassSubjects.
            migrationBuilder.CreateIndex(
                name: "IX_ClassSubjects_ClassId",
                table: "ClassSubjects",
                column: "ClassId");

            migrationBuilder.CreateIndex(
                name: "IX_ClassSubjects_SubjectId",
                table: "ClassSubjects",
                column: "SubjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ClassSubjects_TeacherId",
                table: "ClassSubjects",
                column: "TeacherId");

            migrationBuilder.CreateIndex(
                name: "IX_Departments_SerialNumber",
                table: "Departments",
                column: "SerialNumber",
                unique: true);

            // Not unique, so one no-due certificate may back several refund rows.
            migrationBuilder.CreateIndex(
                name: "IX_DepositRefunds_NoDueCertificateId",
                table: "DepositRefunds",
                column: "NoDueCertificateId");

            migrationBuilder.CreateIndex(
                name: "IX_DepositRefunds_SerialNumber",
                table: "DepositRefunds",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DepositRefunds_StudentId",
                table: "DepositRefunds",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_ExamPapers_ClassId",
                table: "ExamPapers",
                column: "ClassId");

            // When an exam is deleted, SQLite finds the papers it must cascade-delete through this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_ExamPapers_ExamId",
                table: "ExamPapers",
                column: "ExamId");

            migrationBuilder.CreateIndex(
                name: "IX_ExamPapers_SubjectId",
                table: "ExamPapers",
                column: "SubjectId");

            migrationBuilder.CreateIndex(
                name: "IX_Exams_AcademicYearId",
                table: "Exams",
                column: "AcademicYearId");

            migrationBuilder.CreateIndex(
                name: "IX_Exams_SerialNumber",
                table: "Exams",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FeeCategories_SerialNumber",
                table: "FeeCategories",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FeeInvoiceLines_FeeCategoryId",
                table: "FeeInvoiceLines",
                column: "FeeCategoryId");

            // Serves the cascade from FeeInvoices into its lines, and lookups of an invoice's
            // lines.
            migrationBuilder.CreateIndex(
                name: "IX_FeeInvoiceLines_FeeInvoiceId",
                table: "FeeInvoiceLines",
                column: "FeeInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeInvoices_AcademicYearId",
                table: "FeeInvoices",
                column: "AcademicYearId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeInvoices_ExamId",
                table: "FeeInvoices",
                column: "ExamId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeInvoices_SerialNumber",
                table: "FeeInvoices",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FeeInvoices_StudentId",
                table: "FeeInvoices",
                column: "StudentId");

            // Not unique, so one invoice may have several receipts, for example a part payment of
            // 400 followed by 600 against an invoice of 1000.
            migrationBuilder.CreateIndex(
                name: "IX_FeeReceipts_FeeInvoiceId",
                table: "FeeReceipts",
                column: "FeeInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeReceipts_SerialNumber",
                table: "FeeReceipts",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FeeReceipts_StudentId",
                table: "FeeReceipts",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeStructures_AcademicYearId",
                table: "FeeStructures",
                column: "AcademicYearId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeStructures_ClassId",
                table: "FeeStructures",
                column: "ClassId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeStructures_FeeCategoryId",
                table: "FeeStructures",
                column: "FeeCategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_FeeStructures_SerialNumber",
                table: "FeeStructures",
                column: "SerialNumber",
                unique: true);

            // Composite and non-unique: it speeds lookups by UserName alone or by UserName and
            // FormKey together, because SQLite can use the leading column of a multi-column index.
            // It does not limit how many drafts share a pair.
            migrationBuilder.CreateIndex(
                name: "IX_FormDrafts_UserName_FormKey",
                table: "FormDrafts",
                columns: new[] { "UserName", "FormKey" });

            migrationBuilder.CreateIndex(
                name: "IX_HallSeats_ExamId",
                table: "HallSeats",
                column: "ExamId");

            migrationBuilder.CreateIndex(
                name: "IX_HallSeats_ExamPaperId",
                table: "HallSeats",
                column: "ExamPaperId");

            migrationBuilder.CreateIndex(
                name: "IX_HallSeats_RoomId",
                table: "HallSeats",
                column: "RoomId");

            migrationBuilder.CreateIndex(
                name: "IX_HallSeats_StudentId",
                table: "HallSeats",
                column: "StudentId");

            // Unique on ExamPaperId and StudentId, so a second mark row for the same student and
            // paper fails. The leading ExamPaperId column also covers lookups by paper, so no
            // separate ExamPaperId index is built. StudentId gets its own index below.
            migrationBuilder.CreateIndex(
                name: "IX_Marks_ExamPaperId_StudentId",
                table: "Marks",
                columns: new[] { "ExamPaperId", "StudentId" },
                unique: true);

            // StudentId is the second column of the unique Marks index and cannot be searched
            // efficiently through it alone, so it gets its own index for the Restrict check on
            // deleting a student.
            migrationBuilder.CreateIndex(
                name: "IX_Marks_StudentId",
                table: "Marks",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_NoDueCertificates_SerialNumber",
                table: "NoDueCertificates",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_NoDueCertificates_StudentId",
                table: "NoDueCertificates",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_Notices_ClassId",
                table: "Notices",
                column: "ClassId");

            migrationBuilder.CreateIndex(
                name: "IX_Notices_SerialNumber",
                table: "Notices",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Rooms_SerialNumber",
                table: "Rooms",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Routes_SerialNumber",
                table: "Routes",
                column: "SerialNumber",
                unique: true);

            // Used when a class delete cascades into its sections, and when listing the sections
            // of a class.
            migrationBuilder.CreateIndex(
                name: "IX_Sections_ClassId",
                table: "Sections",
                column: "ClassId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_AcademicYearId",
                table: "Students",
                column: "AcademicYearId");

            migrationBuilder.CreateIndex(
                name: "IX_Students_ClassId",
                table: "Students",
                column: "ClassId");

            // Lets SQLite find the students in a section when a section, or a class whose delete
            // would cascade into its sections, is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Students_SectionId",
                table: "Students",
                column: "SectionId");

            // Unique serial index on Students; like the others it fails a write only when the same
            // serial already appears in this table.
            migrationBuilder.CreateIndex(
                name: "IX_Students_SerialNumber",
                table: "Students",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StudentTransports_RouteId",
                table: "StudentTransports",
                column: "RouteId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentTransports_SerialNumber",
                table: "StudentTransports",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StudentTransports_StudentId",
                table: "StudentTransports",
                column: "StudentId");

            // VehicleId is nullable; this index serves the default-action check when a vehicle is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_StudentTransports_VehicleId",
                table: "StudentTransports",
                column: "VehicleId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentYears_AcademicYearId",
                table: "StudentYears",
                column: "AcademicYearId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentYears_ClassId",
                table: "StudentYears",
                column: "ClassId");

            migrationBuilder.CreateIndex(
                name: "IX_StudentYears_StudentId",
                table: "StudentYears",
                column: "StudentId");

            migrationBuilder.CreateIndex(
                name: "IX_Subjects_SerialNumber",
                table: "Subjects",
                column: "SerialNumber",
                unique: true);

            // Teachers is indexed on DepartmentId but not on EmployeeId, which has no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Teachers_DepartmentId",
                table: "Teachers",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_Teachers_SerialNumber",
                table: "Teachers",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TimetableSlots_ClassId",
                table: "TimetableSlots",
                column: "ClassId");

            migrationBuilder.CreateIndex(
                name: "IX_TimetableSlots_RoomId",
                table: "TimetableSlots",
                column: "RoomId");

            // SectionId on TimetableSlots is indexed even though it is optional; the index serves
            // the check that blocks deleting a section that slots still name.
            migrationBuilder.CreateIndex(
                name: "IX_TimetableSlots_SectionId",
                table: "TimetableSlots",
                column: "SectionId");

            migrationBuilder.CreateIndex(
                name: "IX_TimetableSlots_SerialNumber",
                table: "TimetableSlots",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TimetableSlots_SubjectId",
                table: "TimetableSlots",
                column: "SubjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TimetableSlots_TeacherId",
                table: "TimetableSlots",
                column: "TeacherId");

            // Vehicles get a RouteId index for the check on route deletion, but RegistrationNumber
            // stays unindexed.
            migrationBuilder.CreateIndex(
                name: "IX_Vehicles_RouteId",
                table: "Vehicles",
                column: "RouteId");

            migrationBuilder.CreateIndex(
                name: "IX_Vehicles_SerialNumber",
                table: "Vehicles",
                column: "SerialNumber",
                unique: true);

            // The last unique serial index. When Up returns, every table, seed row and index is in
            // place, and the AddParentsPeriodAttendanceAndFinePayments migration adds its tables,
            // columns and EduParent key on top of this layout.
            migrationBuilder.CreateIndex(
                name: "IX_Vendors_SerialNumber",
                table: "Vendors",
                column: "SerialNumber",
                unique: true);
        }
    }
}
