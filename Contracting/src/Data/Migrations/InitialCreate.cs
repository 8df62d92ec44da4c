/*
 * Builds the whole Contracting schema on SQLite in one migration. Up creates every table with its
 * keys and foreign keys, seeds the serial-number counters and one company profile, then adds the
 * indexes, and Down drops every table again. A table that points to another is created after the
 * table it points to, and Down drops dependants before their principals. Delete rules differ from
 * link to link, mixing cascade, restrict and the default no-action. Whether removing a customer,
 * project, supplier, stage or bill succeeds therefore depends on every table that refers to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Contracting.Data;

#nullable disable

namespace Contracting.Data.Migrations
{
    [DbContext(typeof(ContractingDbContext))]
    [Migration("20260916085630_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The int Id keys in this migration carry the Sqlite:Autoincrement annotation, so
            // SQLite hands out rising ids and does not reuse the id of a deleted row. Dates are
            // stored as TEXT and money as decimal(18,2), and SQLite itself does not enforce the
            // declared precision and scale. This table has no foreign keys, so its rows stand
            // apart from projects and customers.
            migrationBuilder.CreateTable(
                name: "AdministrativeExpenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExpenseDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // A plain single-column key on the generated Id; nothing else in this
                    // migration refers to these rows.
                    table.PrimaryKey("PK_AdministrativeExpenses", x => x.Id);
                });

            // Has the same four columns as AdministrativeExpenses and likewise no foreign keys or
            // indexes beyond the primary key.
            migrationBuilder.CreateTable(
                name: "AdvertisementExpenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExpenseDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AdvertisementExpenses", x => x.Id);
                });

            // Unlike the other tables, this one has no generated Id. Rows are identified by the
            // caller-supplied Key and Resource, both required strings, and SerialNumber is stored
            // alongside them with a 20-character limit.
            migrationBuilder.CreateTable(
                name: "ApiCreations",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Resource = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClientAddress = table.Column<string>(type: "TEXT", maxLength: 45, nullable: true)
                },
                constraints: table =>
                {
                    // The key spans two columns, so one Key may appear once for each Resource. For
                    // example, a Key stored with two different Resource values makes two rows, but
                    // inserting the same Key and Resource pair twice fails.
                    table.PrimaryKey("PK_ApiCreations", x => new { x.Key, x.Resource });
                });

            // Every text column here is non-nullable, which is why the seed row further down
            // passes empty strings rather than nulls for details not yet known.
            // GstRegistrationDate is the only nullable column. The three default tax percentages
            // are required decimals, and the two booleans are stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "CompanyProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Tagline = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    AddressLine1 = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    AddressLine2 = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    LegalName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Constitution = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    StateName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    StateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    IsGstRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    GstRegistrationDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    GstRegistrationType = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    PrincipalPlaceOfBusiness = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    BankAccountName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    BankName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    BankBranch = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    BankAccountNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    BankIfsc = table.Column<string>(type: "TEXT", maxLength: 11, nullable: false),
                    UpiId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PrinterName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AskToPrintAfterSave = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultCgstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DefaultSgstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DefaultIgstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Nothing in this migration references a company profile, so the table holds
                    // free-standing rows, with the seed row as the first.
                    table.PrimaryKey("PK_CompanyProfiles", x => x.Id);
                });

            // Only Name, IsActive, CreatedDate, SerialNumber and CreatedUtc are required; contact,
            // GSTIN and address fields may be null. UpdatedUtc may be null as well, so readers
            // must allow for a customer that never received a value there. SerialNumber is made
            // unique by an index created later in Up.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Location = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Holds one row per posted day with its totals and count. The reopen fields are
            // nullable while PostedUtc is required, so every row carries a posting time even if it
            // was never reopened. The filtered unique index on Date is added later in Up.
            migrationBuilder.CreateTable(
                name: "DayEnds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    YearName = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ReceiptsTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentsTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    EntryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PostedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ReopenedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReopenedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ReopenReason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DayEnds", x => x.Id);
                });

            // Id has no Autoincrement annotation, unlike the other int keys, so the migration
            // leaves the key value to the code that inserts the row. The eight head codes above
            // BankHeadCode are required; the bank, UPI and cheque codes may be null.
            migrationBuilder.CreateTable(
                name: "DayEndSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    ReceiptsHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    LabourHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TransportHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    LoadingHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    MaterialHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OtherHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SupplierPaymentsHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CashHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    BankHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    UpiHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    ChequeHeadCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DayEndSettings", x => x.Id);
                });

            // Json is unbounded TEXT, so a draft of any size fits. The later index on UserName and
            // FormKey is not unique, so the database allows several drafts for the same user and
            // form.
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

            // A counter table keyed by a string rather than an Id. The rows it starts with are
            // inserted near the end of Up, after all tables exist.
            migrationBuilder.CreateTable(
                name: "NumberSequences",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NextValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on Key gives one counter row per name; inserting a second row with an
                    // existing Key fails.
                    table.PrimaryKey("PK_NumberSequences", x => x.Key);
                });

            // Name is later made unique, so two templates cannot share a name. The lines of a
            // template live in StageTemplateLines and are removed with it through a cascade.
            migrationBuilder.CreateTable(
                name: "StageTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StageTemplates", x => x.Id);
                });

            // Has the same shape as Customers apart from Location and CreatedDate. SerialNumber is
            // required and later made unique, and IsActive lets a supplier be flagged off without
            // deleting the row.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // No column here has a length limit, and this migration adds no index on
            // VoucherNumber, so the database neither caps nor de-duplicates voucher numbers. No
            // table declares a foreign key to Vouchers.
            migrationBuilder.CreateTable(
                name: "Vouchers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    VoucherNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PanNumber = table.Column<string>(type: "TEXT", nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vouchers", x => x.Id);
                });

            // Created after Customers because CustomerId points there. Cost per square foot and
            // area are both nullable, while the duration value, unit, status and expected start
            // date are required.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    SiteAddress = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    CostPerSquareFoot = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    AreaSquareFeet = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    DurationValue = table.Column<int>(type: "INTEGER", nullable: false),
                    DurationUnit = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpectedStartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projects", x => x.Id);
                    // Cascade means deleting a customer also deletes their projects, and from
                    // there the projects' invoices, stages, purchase orders and bills. Invoices
                    // also point at Customers with Restrict, though. So a customer who has any
                    // invoice cannot be deleted even though the project path alone would cascade.
                    table.ForeignKey(
                        name: "FK_Projects_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Records one row per source item posted for a day end, with the voucher number it
            // produced and an optional reversal number. VoucherId is a plain column with no
            // foreign key, so the database does not check it against Vouchers.
            migrationBuilder.CreateTable(
                name: "DayEndPostings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DayEndId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceSerial = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    VoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReversalVoucherNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true)
                },
                constraints: table =>
                {
                    // The composite index on SourceKind and SourceId added later serves lookups by
                    // source, because the primary key only covers Id.
                    table.PrimaryKey("PK_DayEndPostings", x => x.Id);
                    // Deleting a DayEnds row deletes all of its postings with it; no other table
                    // points at DayEndPostings.
                    table.ForeignKey(
                        name: "FK_DayEndPostings_DayEnds_DayEndId",
                        column: x => x.DayEndId,
                        principalTable: "DayEnds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Percent is decimal(5,2), which declares three integer digits and two decimals, for
            // example 12.50. Sequence orders the lines within a template, but the later index on
            // it is not unique, so two lines may share a number.
            migrationBuilder.CreateTable(
                name: "StageTemplateLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StageTemplateId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Percent = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StageTemplateLines", x => x.Id);
                    // Cascade removes a template's lines when the template is deleted, so lines
                    // never outlive their template.
                    table.ForeignKey(
                        name: "FK_StageTemplateLines_StageTemplates_StageTemplateId",
                        column: x => x.StageTemplateId,
                        principalTable: "StageTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An invoice stores both ProjectId and CustomerId, and no constraint checks that the
            // customer matches the project's own CustomerId. All tax percentages, amounts and
            // flags are stored values and are not computed by the database. SerialNumber is
            // required and later made unique.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CustomerGstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    IncludesGst = table.Column<bool>(type: "INTEGER", nullable: false),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    CgstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxEditedManually = table.Column<bool>(type: "INTEGER", nullable: false),
                    SeveralRates = table.Column<bool>(type: "INTEGER", nullable: false),
                    IgstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ShowBankDetails = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    OtherChargesLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    OtherChargesAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Invoices is the principal for InvoiceLines, which cascade, and for Receipts,
                    // whose InvoiceId has no cascade.
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                    // Restrict stops a customer from being deleted while any invoice names them,
                    // even when the invoice's project would otherwise be removed by cascade.
                    table.ForeignKey(
                        name: "FK_Invoices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade deletes a project's invoices, and through InvoiceLines their lines,
                    // when the project is deleted. A Receipts row pointing at such an invoice has
                    // no cascade, and it blocks that delete where foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_Invoices_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AllocatedAmount, PercentComplete and Status are required, while all four planned and
            // actual dates are nullable, so a stage can exist with no schedule. The later index on
            // ProjectId and Sequence is not unique.
            migrationBuilder.CreateTable(
                name: "ProjectStages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    AllocatedAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PlannedStart = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PlannedEnd = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActualStart = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActualEnd = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PercentComplete = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectStages", x => x.Id);
                    // Cascade removes a project's stages, and through ProjectStageHistory their
                    // history, when the project is deleted. Bills and expenses that point at a
                    // stage use Restrict instead.
                    table.ForeignKey(
                        name: "FK_ProjectStages_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ProjectId is nullable, as are the prospect name, phone and location, so a proposal
            // row can exist with no project at all. The three percentage columns and the Total are
            // required decimals.
            migrationBuilder.CreateTable(
                name: "Proposals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsExpress = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProspectName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    ProspectPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ProspectLocation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    ProposalDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AdvancePercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ProgressPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CompletionPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ShowBankDetails = table.Column<bool>(type: "INTEGER", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Proposals", x => x.Id);
                    // With no onDelete given, the migration uses ReferentialAction.NoAction. The
                    // database neither deletes nor nulls a proposal when its project goes, and
                    // where foreign keys are enforced, deleting a project that still has proposals
                    // fails.
                    table.ForeignKey(
                        name: "FK_Proposals_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id");
                });

            // PoNumber and DeliveryAddress are unbounded required TEXT, and this migration adds no
            // unique index on PoNumber, so the database does not reject duplicate order numbers.
            migrationBuilder.CreateTable(
                name: "PurchaseOrders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PoNumber = table.Column<string>(type: "TEXT", nullable: false),
                    OrderDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeliveryAddress = table.Column<string>(type: "TEXT", nullable: false),
                    SupplierId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseOrders", x => x.Id);
                    // Cascade deletes a project's purchase orders along with the project. Bills
                    // that point at an order use no action, so a remaining bill can block the
                    // order's removal.
                    table.ForeignKey(
                        name: "FK_PurchaseOrders_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a supplier deletes their purchase orders, but PurchaseBills points
                    // at Suppliers with Restrict. A supplier who has any bill therefore still
                    // cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseOrders_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each line carries its own GstPercent as decimal(5,2), such as 18.00. There is no
            // amount column: the database stores Quantity and Rate only, so a line value like 2.50
            // at 400.00 giving 1000.00 is not kept. SortOrder sets the order of lines, and
            // IsSectionHeader marks rows that are headings.
            migrationBuilder.CreateTable(
                name: "InvoiceLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSectionHeader = table.Column<bool>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Lines are keyed by their own Id; the later index on InvoiceId serves loading
                    // every line of one invoice.
                    table.PrimaryKey("PK_InvoiceLines", x => x.Id);
                    // Cascade ties lines to their invoice, so deleting an invoice, directly or
                    // through its project, deletes its lines too.
                    table.ForeignKey(
                        name: "FK_InvoiceLines_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row captures one change to a stage as a before-and-after pair of status and
            // percent, with an optional note and author. ChangedUtc is required, and the later
            // index on StageId and ChangedUtc serves reading one stage's changes in time order.
            migrationBuilder.CreateTable(
                name: "ProjectStageHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StageId = table.Column<int>(type: "INTEGER", nullable: false),
                    ChangedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ChangedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    OldStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    NewStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    OldPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    NewPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectStageHistory", x => x.Id);
                    // Cascade drops a stage's history when the stage is deleted, so history rows
                    // never point at a missing stage.
                    table.ForeignKey(
                        name: "FK_ProjectStageHistory_ProjectStages_StageId",
                        column: x => x.StageId,
                        principalTable: "ProjectStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same line shape as InvoiceLines but without a per-line GST percentage. Quantity and
            // Rate are stored, and no line total is.
            migrationBuilder.CreateTable(
                name: "ProposalLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProposalId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSectionHeader = table.Column<bool>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProposalLines", x => x.Id);
                    // Cascade deletes a proposal's lines with the proposal. Receipts and expenses
                    // that point at the proposal use Restrict, so they can still block that
                    // delete.
                    table.ForeignKey(
                        name: "FK_ProposalLines_Proposals_ProposalId",
                        column: x => x.ProposalId,
                        principalTable: "Proposals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // All four links, to project, customer, proposal and invoice, are nullable, so a
            // receipt may reference any combination of them or none. Amount, ReceiptDate,
            // PaymentMethod and SerialNumber are required.
            migrationBuilder.CreateTable(
                name: "Receipts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposalId = table.Column<int>(type: "INTEGER", nullable: true),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ReceiptDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    RefNo = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ShowBankDetails = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Receipts", x => x.Id);
                    // Restrict on CustomerId blocks deleting a customer while a receipt names
                    // them, independently of the invoice restriction above.
                    table.ForeignKey(
                        name: "FK_Receipts_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // No onDelete is given, so this link uses NoAction. A receipt pointing at an
                    // invoice is not removed with it, and where foreign keys are enforced the
                    // invoice delete fails instead.
                    table.ForeignKey(
                        name: "FK_Receipts_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id");
                    // Also NoAction, so a project referenced by any receipt cannot be deleted
                    // where foreign keys are enforced, even though the project's invoices would
                    // cascade.
                    table.ForeignKey(
                        name: "FK_Receipts_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id");
                    // Restrict keeps a proposal from being deleted while any receipt still points
                    // at it.
                    table.ForeignKey(
                        name: "FK_Receipts_Proposals_ProposalId",
                        column: x => x.ProposalId,
                        principalTable: "Proposals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A bill must name a project and a supplier; the purchase order and stage links are
            // optional. The tax rates here are decimal(18,2), while the per-rate rows in
            // PurchaseBillTaxLines use decimal(5,2). Amount and every tax, discount and round-off
            // figure are stored values and are not derived by the database.
            migrationBuilder.CreateTable(
                name: "PurchaseBills",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierId = table.Column<int>(type: "INTEGER", nullable: false),
                    PurchaseOrderId = table.Column<int>(type: "INTEGER", nullable: true),
                    StageId = table.Column<int>(type: "INTEGER", nullable: true),
                    BillNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BillDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    BasicAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxEditedManually = table.Column<bool>(type: "INTEGER", nullable: false),
                    OtherChargesLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    OtherChargesAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // PurchaseBills is the principal for PurchaseBillTaxLines, which cascade, and
                    // for ProjectExpenses, which restrict.
                    table.PrimaryKey("PK_PurchaseBills", x => x.Id);
                    // Restrict blocks deleting a stage while any bill is booked against it.
                    table.ForeignKey(
                        name: "FK_PurchaseBills_ProjectStages_StageId",
                        column: x => x.StageId,
                        principalTable: "ProjectStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade deletes a project's bills with the project, and through
                    // PurchaseBillTaxLines their tax rows. An expense pointing at such a bill,
                    // however, is linked with Restrict.
                    table.ForeignKey(
                        name: "FK_PurchaseBills_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // NoAction leaves a bill's PurchaseOrderId as it is when its order is deleted,
                    // so where foreign keys are enforced, an order that still has bills cannot be
                    // removed.
                    table.ForeignKey(
                        name: "FK_PurchaseBills_PurchaseOrders_PurchaseOrderId",
                        column: x => x.PurchaseOrderId,
                        principalTable: "PurchaseOrders",
                        principalColumn: "Id");
                    // Restrict here contrasts with the cascade from PurchaseOrders: deleting a
                    // supplier would remove their orders, but any bill from that supplier blocks
                    // the whole delete.
                    table.ForeignKey(
                        name: "FK_PurchaseBills_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ExpenseType, Category, ExpenseDate, Amount, Description, PaymentMethod and
            // SerialNumber are required, while all six links are nullable. An expense may
            // therefore belong to a project, customer, proposal, supplier, bill or stage, or to
            // none of them.
            migrationBuilder.CreateTable(
                name: "ProjectExpenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExpenseType = table.Column<int>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposalId = table.Column<int>(type: "INTEGER", nullable: true),
                    SupplierId = table.Column<int>(type: "INTEGER", nullable: true),
                    PurchaseBillId = table.Column<int>(type: "INTEGER", nullable: true),
                    StageId = table.Column<int>(type: "INTEGER", nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpenseDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    PaidTo = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    RefNo = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Nothing points at ProjectExpenses, so its rows can always be deleted without
                    // touching other tables.
                    table.PrimaryKey("PK_ProjectExpenses", x => x.Id);
                    // Every link from expenses uses Restrict except ProjectId, which has no
                    // onDelete. So any expense that names a customer blocks that customer's
                    // deletion.
                    table.ForeignKey(
                        name: "FK_ProjectExpenses_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict keeps a stage from being deleted while an expense is booked against
                    // it, the same rule bills follow.
                    table.ForeignKey(
                        name: "FK_ProjectExpenses_ProjectStages_StageId",
                        column: x => x.StageId,
                        principalTable: "ProjectStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // No onDelete means NoAction, so a project with expenses cannot be deleted
                    // where foreign keys are enforced, and the expense is never nulled or removed
                    // by the database.
                    table.ForeignKey(
                        name: "FK_ProjectExpenses_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id");
                    // Restrict blocks deleting a proposal that any expense refers to.
                    table.ForeignKey(
                        name: "FK_ProjectExpenses_Proposals_ProposalId",
                        column: x => x.ProposalId,
                        principalTable: "Proposals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict keeps a bill from being deleted, directly or by cascade from its
                    // project, while an expense still points at it.
                    table.ForeignKey(
                        name: "FK_ProjectExpenses_PurchaseBills_PurchaseBillId",
                        column: x => x.PurchaseBillId,
                        principalTable: "PurchaseBills",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict blocks deleting a supplier while an expense names them, on top of
                    // the same rule from PurchaseBills.
                    table.ForeignKey(
                        name: "FK_ProjectExpenses_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds one row per tax-rate group within a bill. Each row carries its taxable amount
            // and the CGST, SGST and IGST rate and amount for that group, with rates as
            // decimal(5,2), for example 9.00. Sequence orders the rows within a bill.
            migrationBuilder.CreateTable(
                name: "PurchaseBillTaxLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PurchaseBillId = table.Column<int>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstRate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstRate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstRate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id; the index on PurchaseBillId and Sequence is not unique, so two
                    // rows of one bill may share a Sequence value.
                    table.PrimaryKey("PK_PurchaseBillTaxLines", x => x.Id);
                    // Cascade removes a bill's tax rows with the bill, whether the bill is deleted
                    // itself or through its project.
                    table.ForeignKey(
                        name: "FK_PurchaseBillTaxLines_PurchaseBills_PurchaseBillId",
                        column: x => x.PurchaseBillId,
                        principalTable: "PurchaseBills",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds one counter per table that carries a unique SerialNumber. The eight keys match
            // Customers, ProjectExpenses, Invoices, Projects, Proposals, PurchaseBills, Receipts
            // and Suppliers. Each starts with NextValue 1, and because Key is the primary key, a
            // second insert of any of these names would fail.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                columnTypes: new[] { "TEXT", "INTEGER" },
                values: new object[,]
                {
                    { "Customer", 1 },
                    { "Expense", 1 },
                    { "Invoice", 1 },
                    { "Project", 1 },
                    { "Proposal", 1 },
                    { "PurchaseBill", 1 },
                    { "Receipt", 1 },
                    { "Supplier", 1 }
                });

            // The company profile the first run shows until the firm's own details are entered
            // (CompanySettings tells this seed row by its name, GSTIN and bank account number).
            migrationBuilder.InsertData(
                table: "CompanyProfiles",
                columns: new[] { "Name", "Tagline", "AddressLine1", "AddressLine2", "City", "Phone", "Email", "Gstin", "LegalName", "Constitution", "StateName", "StateCode", "IsGstRegistered", "GstRegistrationType", "PrincipalPlaceOfBusiness", "BankAccountName", "BankName", "BankBranch", "BankAccountNumber", "BankIfsc", "UpiId", "PrinterName", "AskToPrintAfterSave", "DefaultCgstPercent", "DefaultSgstPercent", "DefaultIgstPercent" },
                columnTypes: new[] { "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "INTEGER", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "TEXT", "INTEGER", "decimal(18,2)", "decimal(18,2)", "decimal(18,2)" },
                values: new object[] { "Vee Kay", "Builders and Interior Contractors", "", "", "", "", "", "33AAAAA0000A1Z0",
                    "Vee Kay", "Proprietorship", "Tamil Nadu", "33", true, "Regular",
                    "Tamil Nadu", "Vee Kay", "", "", "00000000000",
                    "", "", "", true, 9m, 9m, 18m });

            // Unique on SerialNumber, so saving a second customer with an existing serial fails at
            // the database. The same rule is applied below to invoices, expenses, projects,
            // proposals, bills, receipts and suppliers.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_SerialNumber",
                table: "Customers",
                column: "SerialNumber",
                unique: true);

            // SQLite does not index foreign-key columns on its own. This index serves loading a
            // day end's postings and the cascade delete from DayEnds.
            migrationBuilder.CreateIndex(
                name: "IX_DayEndPostings_DayEndId",
                table: "DayEndPostings",
                column: "DayEndId");

            // Non-unique, so one source kind and id may appear in several postings. The index
            // serves finding postings for a given source item.
            migrationBuilder.CreateIndex(
                name: "IX_DayEndPostings_SourceKind_SourceId",
                table: "DayEndPostings",
                columns: new[] { "SourceKind", "SourceId" });

            // The filter makes Date unique only among rows whose Status is 1. A date may have any
            // number of rows with other Status values but at most one with Status 1. Uniqueness is
            // on the stored TEXT, so the same day stored with two different times of day would not
            // collide.
            migrationBuilder.CreateIndex(
                name: "IX_DayEnds_Date",
                table: "DayEnds",
                column: "Date",
                unique: true,
                filter: "[Status] = 1");

            // Not unique: several drafts may exist for one user and form key, and this index only
            // speeds finding them.
            migrationBuilder.CreateIndex(
                name: "IX_FormDrafts_UserName_FormKey",
                table: "FormDrafts",
                columns: new[] { "UserName", "FormKey" });

            // Index on the foreign key, used when loading an invoice's lines and when the cascade
            // from Invoices deletes them.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLines_InvoiceId",
                table: "InvoiceLines",
                column: "InvoiceId");

            // Speeds the Restrict check and the lookup of invoices by customer; like every
            // foreign-key index here, it enforces nothing.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_CustomerId",
                table: "Invoices",
                column: "CustomerId");

            // Index on ProjectId, used by the cascade from Projects and by queries listing a
            // project's invoices.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ProjectId",
                table: "Invoices",
                column: "ProjectId");

            // A duplicate invoice serial number is rejected by the database even if the counter
            // table hands out a repeated value.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_SerialNumber",
                table: "Invoices",
                column: "SerialNumber",
                unique: true);

            // The next six indexes cover each foreign key of ProjectExpenses, plus its serial
            // number, so each Restrict check on a parent delete can find referencing expenses
            // without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_CustomerId",
                table: "ProjectExpenses",
                column: "CustomerId");

            // Index on the nullable ProjectId; rows where the project link is null are indexed
            // too.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_ProjectId",
                table: "ProjectExpenses",
                column: "ProjectId");

            // Index on ProposalId, serving the Restrict check when a proposal is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_ProposalId",
                table: "ProjectExpenses",
                column: "ProposalId");

            // Index on PurchaseBillId, serving the Restrict check when a bill is deleted directly
            // or by cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_PurchaseBillId",
                table: "ProjectExpenses",
                column: "PurchaseBillId");

            // Unique expense serials, matching the Expense key in NumberSequences.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_SerialNumber",
                table: "ProjectExpenses",
                column: "SerialNumber",
                unique: true);

            // Index on StageId, serving the Restrict check when a stage is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_StageId",
                table: "ProjectExpenses",
                column: "StageId");

            // Index on SupplierId, serving the Restrict check when a supplier is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectExpenses_SupplierId",
                table: "ProjectExpenses",
                column: "SupplierId");

            // Index on CustomerId, used by the cascade from Customers to Projects.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_CustomerId",
                table: "Projects",
                column: "CustomerId");

            // Unique project serials, matching the Project key in NumberSequences.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_SerialNumber",
                table: "Projects",
                column: "SerialNumber",
                unique: true);

            // The column order puts StageId first, so one stage's history can be read in
            // ChangedUtc order directly from the index.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectStageHistory_StageId_ChangedUtc",
                table: "ProjectStageHistory",
                columns: new[] { "StageId", "ChangedUtc" });

            // Not unique: the database allows two stages of one project to share a Sequence, so
            // any rule that sequences are distinct must be kept by the code.
            migrationBuilder.CreateIndex(
                name: "IX_ProjectStages_ProjectId_Sequence",
                table: "ProjectStages",
                columns: new[] { "ProjectId", "Sequence" });

            // Index on ProposalId, used when loading a proposal's lines and by their cascade
            // delete.
            migrationBuilder.CreateIndex(
                name: "IX_ProposalLines_ProposalId",
                table: "ProposalLines",
                column: "ProposalId");

            // Index on the nullable ProjectId, serving the NoAction check when a project is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Proposals_ProjectId",
                table: "Proposals",
                column: "ProjectId");

            // Unique proposal serials, matching the Proposal key in NumberSequences.
            migrationBuilder.CreateIndex(
                name: "IX_Proposals_SerialNumber",
                table: "Proposals",
                column: "SerialNumber",
                unique: true);

            // Index on ProjectId, used by the cascade from Projects to PurchaseBills.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseBills_ProjectId",
                table: "PurchaseBills",
                column: "ProjectId");

            // Index on PurchaseOrderId, serving the NoAction check when a purchase order is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseBills_PurchaseOrderId",
                table: "PurchaseBills",
                column: "PurchaseOrderId");

            // Unique bill serials, matching the PurchaseBill key in NumberSequences; BillNumber
            // itself has no unique index.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseBills_SerialNumber",
                table: "PurchaseBills",
                column: "SerialNumber",
                unique: true);

            // Index on StageId, serving the Restrict check when a stage is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseBills_StageId",
                table: "PurchaseBills",
                column: "StageId");

            // Index on SupplierId, serving the Restrict check when a supplier is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseBills_SupplierId",
                table: "PurchaseBills",
                column: "SupplierId");

            // Covers PurchaseBillId first, so it serves both the cascade from a bill and reading
            // its tax rows in Sequence order. It is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseBillTaxLines_PurchaseBillId_Sequence",
                table: "PurchaseBillTaxLines",
                columns: new[] { "PurchaseBillId", "Sequence" });

            // Index on ProjectId, used by the cascade from Projects to PurchaseOrders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_ProjectId",
                table: "PurchaseOrders",
                column: "ProjectId");

            // Index on SupplierId, used by the cascade from Suppliers to PurchaseOrders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_SupplierId",
                table: "PurchaseOrders",
                column: "SupplierId");

            // The next four indexes cover each nullable link of Receipts, serving the Restrict and
            // NoAction checks when a customer, invoice, project or proposal is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_CustomerId",
                table: "Receipts",
                column: "CustomerId");

            // Index on InvoiceId, serving the NoAction check when an invoice is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_InvoiceId",
                table: "Receipts",
                column: "InvoiceId");

            // Index on ProjectId, serving the NoAction check when a project is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_ProjectId",
                table: "Receipts",
                column: "ProjectId");

            // Index on ProposalId, serving the Restrict check when a proposal is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_ProposalId",
                table: "Receipts",
                column: "ProposalId");

            // Unique receipt serials, matching the Receipt key in NumberSequences.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_SerialNumber",
                table: "Receipts",
                column: "SerialNumber",
                unique: true);

            // Same non-unique pattern as project stages: it orders a template's lines by Sequence
            // but does not stop duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_StageTemplateLines_StageTemplateId_Sequence",
                table: "StageTemplateLines",
                columns: new[] { "StageTemplateId", "Sequence" });

            // Unique on Name using SQLite's default BINARY collation, so the comparison is
            // case-sensitive. For example, two templates named with the same word in different
            // letter case are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_StageTemplates_Name",
                table: "StageTemplates",
                column: "Name",
                unique: true);

            // Unique supplier serials, matching the Supplier key in NumberSequences.
            migrationBuilder.CreateIndex(
                name: "IX_Suppliers_SerialNumber",
                table: "Suppliers",
                column: "SerialNumber",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops tables that nothing points at first and principal tables last. SQLite
            // deletes a table's rows when it drops it, so where foreign keys are enforced,
            // dropping a parent while child rows still exist could fail.
            migrationBuilder.DropTable(
                name: "AdministrativeExpenses");

            migrationBuilder.DropTable(
                name: "AdvertisementExpenses");

            migrationBuilder.DropTable(
                name: "ApiCreations");

            // Dropping CompanyProfiles also discards the seed row, so running Up again inserts it
            // afresh.
            migrationBuilder.DropTable(
                name: "CompanyProfiles");

            // DayEndPostings goes before DayEnds, which is dropped further down once nothing
            // refers to it.
            migrationBuilder.DropTable(
                name: "DayEndPostings");

            migrationBuilder.DropTable(
                name: "DayEndSettings");

            migrationBuilder.DropTable(
                name: "FormDrafts");

            // InvoiceLines goes here so that Invoices has no child lines when it is dropped later.
            migrationBuilder.DropTable(
                name: "InvoiceLines");

            // Dropping NumberSequences loses every counter value; running Up again starts each
            // seeded key at 1 once more.
            migrationBuilder.DropTable(
                name: "NumberSequences");

            // ProjectExpenses is dropped before PurchaseBills, ProjectStages, Proposals,
            // Suppliers, Projects and Customers, since it points at all six.
            migrationBuilder.DropTable(
                name: "ProjectExpenses");

            // History goes before ProjectStages, which it cascades from.
            migrationBuilder.DropTable(
                name: "ProjectStageHistory");

            migrationBuilder.DropTable(
                name: "ProposalLines");

            // Tax lines go before PurchaseBills, their principal.
            migrationBuilder.DropTable(
                name: "PurchaseBillTaxLines");

            // Receipts must go before Invoices, Proposals, Projects and Customers, all of which it
            // references.
            migrationBuilder.DropTable(
                name: "Receipts");

            migrationBuilder.DropTable(
                name: "StageTemplateLines");

            migrationBuilder.DropTable(
                name: "Vouchers");

            // DayEnds can be dropped now that DayEndPostings is gone.
            migrationBuilder.DropTable(
                name: "DayEnds");

            // PurchaseBills goes only after ProjectExpenses and PurchaseBillTaxLines, and before
            // ProjectStages, PurchaseOrders, Projects and Suppliers.
            migrationBuilder.DropTable(
                name: "PurchaseBills");

            // Invoices goes after InvoiceLines and Receipts, and before Projects and Customers.
            migrationBuilder.DropTable(
                name: "Invoices");

            migrationBuilder.DropTable(
                name: "Proposals");

            migrationBuilder.DropTable(
                name: "StageTemplates");

            // ProjectStages goes after its history, bills and expenses have been dropped.
            migrationBuilder.DropTable(
                name: "ProjectStages");

            migrationBuilder.DropTable(
                name: "PurchaseOrders");

            // Projects goes only after every table that points at it: invoices, stages, proposals,
            // orders, bills, receipts and expenses.
            migrationBuilder.DropTable(
                name: "Projects");

            migrationBuilder.DropTable(
                name: "Suppliers");

            // Customers is dropped last because Projects, Invoices, Receipts and ProjectExpenses
            // all reference it.
            migrationBuilder.DropTable(
                name: "Customers");
        }
    }
}
