/*
 * Builds the whole accounting schema on SQLite in one step and can remove it again. Up first
 * creates the tables that point at no other table, then AccountHeads, which needs AccountGroups,
 * then the tables that point at heads, cost centres and vouchers, so every foreign key has its
 * target table in place. It then seeds the number counters and adds the indexes, all after the
 * tables exist. Down drops the same tables with referencing tables ahead of the ones they
 * reference. The schema here has to match the model snapshot that BuildTargetModel builds for the
 * same InitialCreate class, or later migrations will be computed against a wrong picture.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Accounting.Data.Migrations
{
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>Creates every table of the year's books, with the number counters seeded at 1.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Groups form a tree within one table: ParentGroupId is nullable, so a root group has
            // no parent, and every other group points at another row here. The
            // Sqlite:Autoincrement annotation makes SQLite use AUTOINCREMENT, so an Id is never
            // handed out twice, even after the row holding the highest Id is deleted. Booleans
            // such as IsSystem and IsActive are stored as INTEGER 0 or 1, and the UTC timestamps
            // as TEXT.
            migrationBuilder.CreateTable(
                name: "AccountGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ParentGroupId = table.Column<int>(type: "INTEGER", nullable: true),
                    AccountType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    LegacyId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountGroups", x => x.Id);
                    // The self-reference uses Restrict, so a group that still has child groups
                    // cannot be deleted; its children must be moved or deleted first, leaf groups
                    // before their parents.
                    table.ForeignKey(
                        name: "FK_AccountGroups_AccountGroups_ParentGroupId",
                        column: x => x.ParentGroupId,
                        principalTable: "AccountGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The audit log has no foreign keys. EntityType and EntityKey are plain text, so
            // entries stay readable after the row they describe is deleted, and a key can name a
            // row in any table. Its Id is a long, unlike the int keys elsewhere.
            migrationBuilder.CreateTable(
                name: "AuditLog",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WhenUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Action = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    EntityKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLog", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CostCentres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CostCentres", x => x.Id);
                });

            // Id carries no autoincrement annotation, so the caller must supply the key itself,
            // and the check constraint below pins it to 1.
            migrationBuilder.CreateTable(
                name: "FiscalYear",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    StartDate = table.Column<DateTime>(type: "date", nullable: false),
                    EndDate = table.Column<DateTime>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PostingLockedThrough = table.Column<DateTime>(type: "date", nullable: true),
                    ClosedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClosedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalYear", x => x.Id);
                    // With Id fixed at 1 and Id also the primary key, the table can hold at most
                    // one row: a second insert fails either on the check, when Id is 2, or on the
                    // key, when Id is 1 again. StartDate, EndDate and PostingLockedThrough use the
                    // "date" column type, while the audit timestamps stay TEXT.
                    table.CheckConstraint("CK_FiscalYearInfo_SingleRow", "[Id] = 1");
                });

            // Json has no length limit, unlike the other text columns. Nothing here ties a draft
            // to any other table, so drafts survive changes to the rows they were made for.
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

            // The table is keyed by a text Key of up to 100 characters rather than a generated Id,
            // so each counter name exists once and a lookup by name finds at most one row.
            migrationBuilder.CreateTable(
                name: "NumberSequences",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NextValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NumberSequences", x => x.Key);
                });

            // Vouchers is created before VoucherLines and AccountHeads because it references only
            // itself. TotalAmount is decimal(18,2), which gives two places after the point; SQLite
            // has no fixed-point type of its own, so the declared name is kept and values are
            // stored under SQLite's type affinity rules.
            migrationBuilder.CreateTable(
                name: "Vouchers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VoucherType = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "date", nullable: false),
                    Narration = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    ReferenceNo = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceRef = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReversalOfId = table.Column<int>(type: "INTEGER", nullable: true),
                    ContraKind = table.Column<int>(type: "INTEGER", nullable: true),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LegacyId = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vouchers", x => x.Id);
                    // A total must be strictly positive: 0.00 or any negative amount is rejected
                    // at insert or update. A reversing voucher therefore carries a positive total
                    // as well.
                    table.CheckConstraint("CK_Voucher_TotalPositive", "[TotalAmount] > 0");
                    // ReversalOfId points at another voucher in the same table. Restrict means a
                    // voucher that has been reversed cannot be deleted while its reversal still
                    // points at it.
                    table.ForeignKey(
                        name: "FK_Vouchers_Vouchers_ReversalOfId",
                        column: x => x.ReversalOfId,
                        principalTable: "Vouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AccountHeads comes after AccountGroups because every head must name an existing
            // group. AccountGroupId is not nullable, unlike ParentGroupId, so a head always
            // belongs to a group.
            migrationBuilder.CreateTable(
                name: "AccountHeads",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    AccountGroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    CashBankKind = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    IsDirectExpense = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LegacyGroupNo = table.Column<int>(type: "INTEGER", nullable: true),
                    LegacySubNo = table.Column<int>(type: "INTEGER", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountHeads", x => x.Id);
                    // With Restrict here, a group that still has heads cannot be deleted, on top
                    // of the rule that blocks deleting a group with child groups.
                    table.ForeignKey(
                        name: "FK_AccountHeads_AccountGroups_AccountGroupId",
                        column: x => x.AccountGroupId,
                        principalTable: "AccountGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Bank accounts, budget lines, opening balances and voucher lines all point at
            // AccountHeads, so they can only be created once that table exists.
            migrationBuilder.CreateTable(
                name: "BankAccounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BankName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Branch = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    AccountNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    IfscCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccountHeadId = table.Column<int>(type: "INTEGER", nullable: false),
                    LegacyId = table.Column<int>(type: "INTEGER", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankAccounts", x => x.Id);
                    // A bank account must belong to a head, and the head cannot be deleted while
                    // the bank account exists. The unique index added further down also limits
                    // each head to one bank account.
                    table.ForeignKey(
                        name: "FK_BankAccounts_AccountHeads_AccountHeadId",
                        column: x => x.AccountHeadId,
                        principalTable: "AccountHeads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Module and CostCentreId are both nullable, so a budget line may apply to a head
            // without naming a module or a cost centre. Amount has the same decimal(18,2) storage
            // as the voucher totals.
            migrationBuilder.CreateTable(
                name: "BudgetLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Module = table.Column<int>(type: "INTEGER", nullable: true),
                    AccountHeadId = table.Column<int>(type: "INTEGER", nullable: false),
                    CostCentreId = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BudgetLines", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BudgetLines_AccountHeads_AccountHeadId",
                        column: x => x.AccountHeadId,
                        principalTable: "AccountHeads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Like the head reference above it, the cost centre reference uses Restrict,
                    // so a cost centre cannot be deleted while any budget line names it.
                    table.ForeignKey(
                        name: "FK_BudgetLines_CostCentres_CostCentreId",
                        column: x => x.CostCentreId,
                        principalTable: "CostCentres",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // An opening balance stores its amount on one side, as a Debit or a Credit value,
            // rather than as one signed number. AsOfDate uses the "date" column type.
            migrationBuilder.CreateTable(
                name: "OpeningBalances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountHeadId = table.Column<int>(type: "INTEGER", nullable: false),
                    Debit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Credit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AsOfDate = table.Column<DateTime>(type: "date", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    LegacyId = table.Column<int>(type: "INTEGER", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpeningBalances", x => x.Id);
                    // Both sides must be zero or more, and they may not both be positive. So 100/0
                    // and 0/250 pass, 0/0 also passes, while 50/50 and -5/0 are rejected.
                    table.CheckConstraint("CK_OpeningBalance_OneSide", "[Debit] >= 0 AND [Credit] >= 0 AND NOT ([Debit] > 0 AND [Credit] > 0)");
                    table.ForeignKey(
                        name: "FK_OpeningBalances_AccountHeads_AccountHeadId",
                        column: x => x.AccountHeadId,
                        principalTable: "AccountHeads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Voucher lines come last because they reference three tables: Vouchers, AccountHeads
            // and CostCentres. CostCentreId is nullable, so a line may go without a cost centre.
            migrationBuilder.CreateTable(
                name: "VoucherLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    LineNo = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountHeadId = table.Column<int>(type: "INTEGER", nullable: false),
                    Debit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Credit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Narration = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CostCentreId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VoucherLines", x => x.Id);
                    // Each line must be one-sided and non-zero: exactly one of Debit and Credit is
                    // positive and the other is exactly 0. So 0/75 and 75/0 pass, while 0/0, 75/75
                    // and -75/0 fail. Here 0/0 is rejected, which the opening balance check
                    // allows.
                    table.CheckConstraint("CK_VoucherLine_OneSidePositive", "[Debit] >= 0 AND [Credit] >= 0 AND (([Debit] = 0 AND [Credit] > 0) OR ([Debit] > 0 AND [Credit] = 0))");
                    table.ForeignKey(
                        name: "FK_VoucherLines_AccountHeads_AccountHeadId",
                        column: x => x.AccountHeadId,
                        principalTable: "AccountHeads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_VoucherLines_CostCentres_CostCentreId",
                        column: x => x.CostCentreId,
                        principalTable: "CostCentres",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This is the only Cascade rule in the schema. Deleting a voucher removes its
                    // lines with it. Every other reference uses Restrict, so a head or cost centre
                    // that any line uses cannot be deleted.
                    table.ForeignKey(
                        name: "FK_VoucherLines_Vouchers_VoucherId",
                        column: x => x.VoucherId,
                        principalTable: "Vouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Must run after NumberSequences is created. Each of the ten counter keys starts with
            // NextValue 1, and a key not in this list has no row at all. The keys match the
            // HasData seed in BuildTargetModel; the order in which rows are listed does not
            // matter.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "AccountGroup", 1 },
                    { "AccountHead", 1 },
                    { "BankAccount", 1 },
                    { "Budget", 1 },
                    { "ContraVoucher", 1 },
                    { "CostCentre", 1 },
                    { "JournalVoucher", 1 },
                    { "OpeningBalance", 1 },
                    { "PaymentVoucher", 1 },
                    { "ReceiptVoucher", 1 }
                });

            // Code is unique among groups; AccountHeads and CostCentres each get their own unique
            // Code index below, so the same code may appear once in each of those tables.
            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_Code",
                table: "AccountGroups",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_LegacyId",
                table: "AccountGroups",
                column: "LegacyId");

            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_ParentGroupId",
                table: "AccountGroups",
                column: "ParentGroupId");

            // Every table that has a SerialNumber gets a unique index on it, so two rows in one
            // table cannot share a serial number, while the same serial may appear in different
            // tables.
            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_SerialNumber",
                table: "AccountGroups",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AccountHeads_AccountGroupId",
                table: "AccountHeads",
                column: "AccountGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_AccountHeads_Code",
                table: "AccountHeads",
                column: "Code",
                unique: true);

            // A non-unique composite index, so several heads may share the same LegacyGroupNo and
            // LegacySubNo pair, and rows where both are null are allowed too.
            migrationBuilder.CreateIndex(
                name: "IX_AccountHeads_LegacyGroupNo_LegacySubNo",
                table: "AccountHeads",
                columns: new[] { "LegacyGroupNo", "LegacySubNo" });

            migrationBuilder.CreateIndex(
                name: "IX_AccountHeads_SerialNumber",
                table: "AccountHeads",
                column: "SerialNumber",
                unique: true);

            // Neither audit index is unique. The pair index serves lookups by entity type alone or
            // by type and key together, since EntityType is its leading column; WhenUtc is indexed
            // on its own for time-ordered queries.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_EntityType_EntityKey",
                table: "AuditLog",
                columns: new[] { "EntityType", "EntityKey" });

            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_WhenUtc",
                table: "AuditLog",
                column: "WhenUtc");

            // Unique on AccountHeadId, so at most one bank account may point at any one head. A
            // second bank account for the same head fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_AccountHeadId",
                table: "BankAccounts",
                column: "AccountHeadId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_LegacyId",
                table: "BankAccounts",
                column: "LegacyId");

            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_SerialNumber",
                table: "BankAccounts",
                column: "SerialNumber",
                unique: true);

            // Non-unique, so duplicate head, module and cost centre combinations are allowed.
            // Because AccountHeadId leads the index, it also serves lookups by head alone, which
            // is why there is no separate head index here, while CostCentreId gets its own index
            // next.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetLines_AccountHeadId_Module_CostCentreId",
                table: "BudgetLines",
                columns: new[] { "AccountHeadId", "Module", "CostCentreId" });

            migrationBuilder.CreateIndex(
                name: "IX_BudgetLines_CostCentreId",
                table: "BudgetLines",
                column: "CostCentreId");

            migrationBuilder.CreateIndex(
                name: "IX_BudgetLines_SerialNumber",
                table: "BudgetLines",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CostCentres_Code",
                table: "CostCentres",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CostCentres_SerialNumber",
                table: "CostCentres",
                column: "SerialNumber",
                unique: true);

            // Non-unique, so one user can keep several drafts under the same FormKey.
            migrationBuilder.CreateIndex(
                name: "IX_FormDrafts_UserName_FormKey",
                table: "FormDrafts",
                columns: new[] { "UserName", "FormKey" });

            // Unique on AccountHeadId: a head has at most one opening balance row, and a second
            // insert for the same head fails.
            migrationBuilder.CreateIndex(
                name: "IX_OpeningBalances_AccountHeadId",
                table: "OpeningBalances",
                column: "AccountHeadId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OpeningBalances_SerialNumber",
                table: "OpeningBalances",
                column: "SerialNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_VoucherLines_AccountHeadId",
                table: "VoucherLines",
                column: "AccountHeadId");

            migrationBuilder.CreateIndex(
                name: "IX_VoucherLines_CostCentreId",
                table: "VoucherLines",
                column: "CostCentreId");

            // The unique pair keeps LineNo values distinct within one voucher, while different
            // vouchers may reuse the same numbers. With VoucherId leading, the index also serves
            // lookups by voucher, so no single-column VoucherId index is added.
            migrationBuilder.CreateIndex(
                name: "IX_VoucherLines_VoucherId_LineNo",
                table: "VoucherLines",
                columns: new[] { "VoucherId", "LineNo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_Date",
                table: "Vouchers",
                column: "Date");

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_LegacyId",
                table: "Vouchers",
                column: "LegacyId");

            // The filter leaves rows with a null ReversalOfId out of the index, so any number of
            // vouchers can be unreversing, while each voucher can be named as reversed at most
            // once. For example, once a voucher with ReversalOfId 7 exists, a second one pointing
            // at 7 is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_ReversalOfId",
                table: "Vouchers",
                column: "ReversalOfId",
                unique: true,
                filter: "[ReversalOfId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_SerialNumber",
                table: "Vouchers",
                column: "SerialNumber",
                unique: true);

            // Non-unique, so several vouchers may share the same Source and SourceRef, including
            // rows where SourceRef is null.
            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_Source_SourceRef",
                table: "Vouchers",
                columns: new[] { "Source", "SourceRef" });

            // Together with the single-column Date index above, this serves date lookups filtered
            // by voucher type, since VoucherType leads the index.
            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_VoucherType_Date",
                table: "Vouchers",
                columns: new[] { "VoucherType", "Date" });
        }

        /// <summary>
        /// Reverses the initial schema by dropping every table. Order matters: tables holding
        /// foreign keys go before the tables they reference, or SQL Server rejects the drop.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AuditLog, FiscalYear, FormDrafts and NumberSequences have no foreign keys either
            // way, so their place in the drop order does not matter.
            migrationBuilder.DropTable(
                name: "AuditLog");

            // BankAccounts, BudgetLines and OpeningBalances each reference AccountHeads, so they
            // are dropped before it.
            migrationBuilder.DropTable(
                name: "BankAccounts");

            migrationBuilder.DropTable(
                name: "BudgetLines");

            migrationBuilder.DropTable(
                name: "FiscalYear");

            migrationBuilder.DropTable(
                name: "FormDrafts");

            // Dropping this table also removes the seeded counters and their current values.
            migrationBuilder.DropTable(
                name: "NumberSequences");

            migrationBuilder.DropTable(
                name: "OpeningBalances");

            // VoucherLines goes before both AccountHeads and Vouchers, since its rows point at
            // both.
            migrationBuilder.DropTable(
                name: "VoucherLines");

            migrationBuilder.DropTable(
                name: "AccountHeads");

            // CostCentres is referenced only by BudgetLines and VoucherLines, both of which are
            // already dropped by this point.
            migrationBuilder.DropTable(
                name: "CostCentres");

            // Vouchers can go once VoucherLines is gone; apart from that table, only the voucher's
            // own ReversalOfId column points at it.
            migrationBuilder.DropTable(
                name: "Vouchers");

            // AccountGroups comes last, after AccountHeads, which reference it.
            migrationBuilder.DropTable(
                name: "AccountGroups");
        }
    }
}
