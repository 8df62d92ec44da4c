/*
 * Builds the whole point-of-sale schema on SQLite in one pass. It creates master tables, document
 * headers with their line tables, a stock movement log, per-user drafts and a keyed counter table.
 * Tables come in an order where each foreign key names a table made earlier. Then the counter rows
 * are seeded, then plain indexes go on foreign key columns and unique indexes on every
 * SerialNumber. Most tables share one audit column block, every document header shares one
 * location, tax and totals block, and every line table shares one column set, so a change to one
 * of these shapes has to be repeated in each table that carries it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PointOfSale.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Branches hold the identity details of a branch. Code is capped at 6 characters,
            // Gstin at 15 (the length of a GST identification number) and StateCode at 2. SQLite
            // does not enforce maxLength values; they only shape the declared column, so longer
            // text is stored unless something rejects it before the write. Id is marked
            // AUTOINCREMENT, so SQLite never hands out again an id freed by a delete.
            migrationBuilder.CreateTable(
                name: "Branches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 6, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    AddressLine1 = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AddressLine2 = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    StateName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    StateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Id is the INTEGER primary key and so also the SQLite rowid.
                    // StockLocations.BranchId is the only column in this schema that points here.
                    table.PrimaryKey("PK_Branches", x => x.Id);
                });

            // Brands is a small master list referenced only from Products.BrandId. IsActive is
            // stored as INTEGER 0 or 1, as is every bool column in this schema. CreatedUtc is
            // stored as TEXT, as is every DateTime column.
            migrationBuilder.CreateTable(
                name: "Brands",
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
                    // FK_Products_Brands_BrandId is declared without an onDelete action. So, when
                    // foreign keys are enforced, deleting a brand that a product still uses is
                    // rejected.
                    table.PrimaryKey("PK_Brands", x => x.Id);
                });

            // Customers carry party details and an InterState flag of their own. SalesOrders
            // require a customer row, while SaleBills and SalesReturns may leave CustomerId null.
            // Here the audit columns come before Name, unlike Branches and Brands; that changes
            // only column order, not behavior.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Customers is the principal of three foreign keys with different delete
                    // rules. SalesOrders cascade, while SaleBills and SalesReturns take no action,
                    // so which rule applies depends on which table still refers to the customer.
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // FormDrafts keep per-user saved entries keyed by UserName and FormKey, with a Label
            // and a Json payload. Json has no maxLength, so any length of text is accepted. No
            // foreign key ties UserName to another table, so the database never checks it.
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
                    // Nothing makes a draft unique per user and form. The UserName, FormKey index
                    // built further down is not unique, so several drafts for the same pair can
                    // coexist.
                    table.PrimaryKey("PK_FormDrafts", x => x.Id);
                });

            // NumberSequences is a counter table keyed by text rather than by an integer id. It
            // has no SerialNumber, no audit columns and no relationships. NextValue is a plain
            // INTEGER with no check, so the database accepts zero or negative values.
            migrationBuilder.CreateTable(
                name: "NumberSequences",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NextValue = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The text Key is the primary key, so two counters can never share a key. The
                    // seeding step below depends on each listed key being distinct; a repeated key
                    // would make the insert fail.
                    table.PrimaryKey("PK_NumberSequences", x => x.Key);
                });

            // ProductCategories is referenced by Products.CategoryId. Unlike Brands it has no Code
            // column, only Name, the active flag and the shared serial and audit columns.
            migrationBuilder.CreateTable(
                name: "ProductCategories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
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
                    // FK_Products_ProductCategories_CategoryId has no delete action, so a category
                    // still assigned to a product cannot be deleted while foreign keys are
                    // enforced. Because CategoryId is nullable, clearing it on those products
                    // first lets the delete go through.
                    table.PrimaryKey("PK_ProductCategories", x => x.Id);
                });

            // Suppliers mirrors Customers column for column, with the same lengths and flags.
            // StockInwards is the only table that refers to it.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a supplier cascades to its StockInwards rows, and through
                    // FK_StockInwardLines_StockInwards_StockInwardId on to their lines, so one
                    // delete can remove a whole receiving history.
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // StockLocations are the places stock is held. BranchId is nullable, so a location may
            // belong to no branch. IsDefault and IsCommonYard are plain flags with no constraint,
            // so the database allows any number of rows to set either one; keeping a single
            // default, if needed, has to happen before the write.
            migrationBuilder.CreateTable(
                name: "StockLocations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    BranchId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsCommonYard = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Every document header, every StockMovements row and both location columns of
                    // StockTransfers point at this Id. That makes StockLocations the most
                    // referenced table in the schema, and the one whose deletes reach furthest.
                    table.PrimaryKey("PK_StockLocations", x => x.Id);
                    // The branch link has no delete action. So a branch that still owns locations
                    // cannot be deleted while foreign keys are enforced, and a location whose
                    // BranchId is null is never affected by branch deletes.
                    table.ForeignKey(
                        name: "FK_StockLocations_Branches_BranchId",
                        column: x => x.BranchId,
                        principalTable: "Branches",
                        principalColumn: "Id");
                });

            // Products combine several groups of columns: identity (Code up to 40 characters,
            // Name, Unit), optional brand and category links, GST data (HsnCode, GstPercent),
            // prices (CostPrice, SalePrice, Mrp), stock control (BinId, ReorderLevel, PackUnit,
            // PackSize) and perishability (IsPerishable, ShelfLifeDays, ClearanceDiscountPercent).
            // SQLite gives a decimal(...) type name NUMERIC affinity and does not apply the
            // precision or scale, so any rounding to two places must happen before a value is
            // written. ShelfLifeDays is non-nullable, so every product stores some number there,
            // perishable or not.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    BrandId = table.Column<int>(type: "INTEGER", nullable: true),
                    CategoryId = table.Column<int>(type: "INTEGER", nullable: true),
                    PackUnit = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    PackSize = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    HsnCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    GstPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CostPrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SalePrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Mrp = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ReorderLevel = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsPerishable = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShelfLifeDays = table.Column<int>(type: "INTEGER", nullable: false),
                    ClearanceDiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Products is the principal of every line table and of StockMovements, all
                    // with cascade deletes. Removing one product row therefore removes every line
                    // and movement that names it.
                    table.PrimaryKey("PK_Products", x => x.Id);
                    // BrandId is nullable, so a product with no brand stores null and is not
                    // checked by this constraint at all.
                    table.ForeignKey(
                        name: "FK_Products_Brands_BrandId",
                        column: x => x.BrandId,
                        principalTable: "Brands",
                        principalColumn: "Id");
                    // CategoryId follows the same optional pattern. Both of these foreign keys get
                    // plain indexes further down, so a delete of a brand or category can find the
                    // referencing products without scanning the table.
                    table.ForeignKey(
                        name: "FK_Products_ProductCategories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "ProductCategories",
                        principalColumn: "Id");
                });

            // SalesOrders hold a customer order and its picking details. Status is an INTEGER with
            // no check. PickNumber, PickListDate, PickedOn and PickedBy record picking. SaleBillId
            // and SaleBillNumber are nullable and not covered by any foreign key, so the database
            // never checks them against SaleBills. From DocumentDate down is the header block
            // shared by every document table. Under GST, an intra-state supply of 100.00 at 18
            // percent splits into CgstAmount 9.00 and SgstAmount 9.00, while an inter-state one
            // goes whole into IgstAmount 18.00; the InterState flag sits beside these columns.
            migrationBuilder.CreateTable(
                name: "SalesOrders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerPoNo = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    CustomerPoDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RequiredDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SalesPerson = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PickNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    PickListDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PickedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PickedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    SaleBillId = table.Column<int>(type: "INTEGER", nullable: true),
                    SaleBillNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Like every document header, the row is found by an AUTOINCREMENT Id, while a
                    // separate SerialNumber column is kept unique by IX_SalesOrders_SerialNumber.
                    table.PrimaryKey("PK_SalesOrders", x => x.Id);
                    // CustomerId is required and cascades, so deleting a customer deletes all of
                    // that customer's orders and, through their lines' foreign key, the lines as
                    // well. If a SaleBills row still points at one of those orders through
                    // SalesOrderId1, which has no delete action, the whole customer delete is
                    // rejected when foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_SalesOrders_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a stock location likewise cascades to every order whose LocationId
                    // names it, so an order can be removed by either its customer or its location.
                    table.ForeignKey(
                        name: "FK_SalesOrders_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockAdjustments add only an integer Reason to the shared header block. As with
            // Status on SalesOrders, the database accepts any int value there.
            migrationBuilder.CreateTable(
                name: "StockAdjustments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Reason = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Each adjustment has its own AUTOINCREMENT id and a SerialNumber made unique
                    // further down, the same pattern as every other document header.
                    table.PrimaryKey("PK_StockAdjustments", x => x.Id);
                    // The location is the only relationship of an adjustment header. Removing the
                    // location removes the adjustment and, by cascade, its StockAdjustmentLines.
                    table.ForeignKey(
                        name: "FK_StockAdjustments_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockInwards record goods received from a supplier. SupplierId is required, while
            // SupplierBillNo and SupplierBillDate are optional text and date copies of the
            // supplier's own reference. The shared header block follows, so an inward stores the
            // same tax and total columns as a sale.
            migrationBuilder.CreateTable(
                name: "StockInwards",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SupplierId = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierBillNo = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    SupplierBillDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // The primary key and the unique SerialNumber index follow the same pattern as
                    // the other document headers.
                    table.PrimaryKey("PK_StockInwards", x => x.Id);
                    // Deleting the location this inward names deletes the inward and, through its
                    // lines' foreign key, all of its lines.
                    table.ForeignKey(
                        name: "FK_StockInwards_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The supplier link also cascades, so this table has two independent delete
                    // paths. Deleting either the supplier or the location removes the inward.
                    table.ForeignKey(
                        name: "FK_StockInwards_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockTransfers connect two locations: the shared LocationId column is one end and
            // ToLocationId the other. VehicleNo is optional text of up to 60 characters. Taxable
            // is a separate flag stored alongside the shared InterState and TaxInclusive flags.
            migrationBuilder.CreateTable(
                name: "StockTransfers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ToLocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    VehicleNo = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Taxable = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Besides the unique SerialNumber index, LocationId and ToLocationId each get
                    // their own plain index further down, so a delete of either location can find
                    // its transfers without a scan.
                    table.PrimaryKey("PK_StockTransfers", x => x.Id);
                    // Removing the location named in LocationId cascades to the transfer and, from
                    // there, to its StockTransferLines.
                    table.ForeignKey(
                        name: "FK_StockTransfers_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // ToLocationId uses Restrict, not Cascade, so a location that is the
                    // ToLocationId of any transfer cannot be deleted while foreign keys are
                    // enforced. SQLite checks Restrict at once, not at the end of the statement.
                    // Example: deleting location 5 fails when one transfer has LocationId 5 and
                    // another has ToLocationId 5. The second row blocks the delete, even though
                    // the first would cascade.
                    table.ForeignKey(
                        name: "FK_StockTransfers_StockLocations_ToLocationId",
                        column: x => x.ToLocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // StockMovements is a flat log with no header-and-lines split. Each row holds a Date,
            // an integer Kind, a SourceId and SourceNumber, an optional Party name, a Quantity and
            // a UnitValue, and names one product and one location. SourceId is required, but no
            // foreign key ties it to any table, so the database does not check which row, if any,
            // it refers to. Only ProductId and LocationId are constrained.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Party = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    UnitValue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Movements have no SerialNumber and no audit columns, so Id alone identifies
                    // a row.
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                    // Deleting a product deletes its entire movement history through this cascade.
                    table.ForeignKey(
                        name: "FK_StockMovements_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a location deletes its movement rows the same way. With the product
                    // cascade, either delete path removes a movement row.
                    table.ForeignKey(
                        name: "FK_StockMovements_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SaleBills hold sales bills. CustomerId is optional, and CustomerName, CustomerPhone
            // and CustomerGstin are stored on the bill itself, so a bill can exist with no
            // customer row. PaymentMode is an unchecked INTEGER. AmountReceived and
            // OtherChargesAmount are decimals, and OtherChargesLabel names the extra charge.
            // SalesOrderId and SalesOrderId1 are both nullable ints; only SalesOrderId1 has a
            // foreign key, so SalesOrderId is stored with no database check.
            migrationBuilder.CreateTable(
                name: "SaleBills",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    CustomerPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    CustomerGstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    SalesPerson = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentReference = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    AmountReceived = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SalesOrderId = table.Column<int>(type: "INTEGER", nullable: true),
                    SalesOrderId1 = table.Column<int>(type: "INTEGER", nullable: true),
                    OtherChargesLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    OtherChargesAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Bills follow the header key pattern, and IX_SaleBills_SerialNumber keeps
                    // each SerialNumber unique.
                    table.PrimaryKey("PK_SaleBills", x => x.Id);
                    // The customer link takes no delete action. So a customer who still has bills
                    // cannot be deleted while foreign keys are enforced, even though the same
                    // delete would cascade through that customer's SalesOrders.
                    table.ForeignKey(
                        name: "FK_SaleBills_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id");
                    // SalesOrderId1 links to SalesOrders with no delete action, so an order
                    // referenced by a bill cannot be removed while that reference stands; setting
                    // SalesOrderId1 to null releases it.
                    table.ForeignKey(
                        name: "FK_SaleBills_SalesOrders_SalesOrderId1",
                        column: x => x.SalesOrderId1,
                        principalTable: "SalesOrders",
                        principalColumn: "Id");
                    // Deleting a location cascades to its bills and, through their lines' foreign
                    // key, to their lines. If a SalesReturns row still points at one of those
                    // bills through SaleBillId, which has no delete action, the delete fails when
                    // foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_SaleBills_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SalesOrderLines use the line layout shared by all five line tables. It holds the
            // parent id and ProductId, an optional Description, then Quantity, Rate,
            // DiscountPercent and GstPercent. Next come TaxableAmount, TaxAmount and Amount, then
            // optional BinId, BatchNo and ExpiryDate, and last SortOrder. Nothing in the schema
            // derives the amounts; each is stored as written.
            migrationBuilder.CreateTable(
                name: "SalesOrderLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SalesOrderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Lines have AUTOINCREMENT ids but no SerialNumber or audit columns. SortOrder
                    // is a separate int, so the order of lines need not follow Id.
                    table.PrimaryKey("PK_SalesOrderLines", x => x.Id);
                    // Deleting a product deletes every order line that uses it. The order header
                    // and its stored totals are left as they were.
                    table.ForeignKey(
                        name: "FK_SalesOrderLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an order deletes its lines. This link is how the customer and
                    // location cascades on SalesOrders reach the lines.
                    table.ForeignKey(
                        name: "FK_SalesOrderLines_SalesOrders_SalesOrderId",
                        column: x => x.SalesOrderId,
                        principalTable: "SalesOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockAdjustmentLines repeat the shared line layout under StockAdjustmentId. Rate,
            // discount and tax columns are present here too, so an adjustment line can carry
            // values just as a sales line does.
            migrationBuilder.CreateTable(
                name: "StockAdjustmentLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StockAdjustmentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key pattern is the same as on every line table: AUTOINCREMENT Id, with
                    // the parent link below.
                    table.PrimaryKey("PK_StockAdjustmentLines", x => x.Id);
                    // Deleting a product removes its adjustment lines too; the adjustment header
                    // keeps its stored totals.
                    table.ForeignKey(
                        name: "FK_StockAdjustmentLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an adjustment removes its lines. This is also the final step when a
                    // location delete cascades through StockAdjustments.
                    table.ForeignKey(
                        name: "FK_StockAdjustmentLines_StockAdjustments_StockAdjustmentId",
                        column: x => x.StockAdjustmentId,
                        principalTable: "StockAdjustments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockInwardLines repeat the layout under StockInwardId. BatchNo and ExpiryDate are
            // optional on every line table, so the database accepts an inward line for a
            // perishable product with neither one set.
            migrationBuilder.CreateTable(
                name: "StockInwardLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StockInwardId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Inward lines use the same AUTOINCREMENT key as every other line table.
                    table.PrimaryKey("PK_StockInwardLines", x => x.Id);
                    // A product delete cascades here as well, removing received lines without
                    // touching the inward header.
                    table.ForeignKey(
                        name: "FK_StockInwardLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an inward deletes its lines. Through the header's supplier and
                    // location cascades, a supplier or location delete reaches these rows too.
                    table.ForeignKey(
                        name: "FK_StockInwardLines_StockInwards_StockInwardId",
                        column: x => x.StockInwardId,
                        principalTable: "StockInwards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockTransferLines repeat the layout under StockTransferId. The rate and tax columns
            // exist here as on every line table, next to the Taxable flag kept on the transfer
            // header.
            migrationBuilder.CreateTable(
                name: "StockTransferLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StockTransferId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Transfer lines use the same AUTOINCREMENT key pattern.
                    table.PrimaryKey("PK_StockTransferLines", x => x.Id);
                    // A product delete removes its transfer lines as well, again leaving header
                    // totals untouched.
                    table.ForeignKey(
                        name: "FK_StockTransferLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a transfer removes its lines, which is how a cascade from the
                    // LocationId end of a transfer reaches them.
                    table.ForeignKey(
                        name: "FK_StockTransferLines_StockTransfers_StockTransferId",
                        column: x => x.StockTransferId,
                        principalTable: "StockTransfers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SaleBillLines hold the items of a bill in the shared line layout, under a required
            // SaleBillId.
            migrationBuilder.CreateTable(
                name: "SaleBillLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaleBillId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Bill lines use the same AUTOINCREMENT key as the other line tables.
                    table.PrimaryKey("PK_SaleBillLines", x => x.Id);
                    // Deleting a product deletes every bill line that names it. The bill header
                    // and its stored TotalAmount stay as they were.
                    table.ForeignKey(
                        name: "FK_SaleBillLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a bill removes its lines. A location delete reaches them through
                    // the cascade from SaleBills.
                    table.ForeignKey(
                        name: "FK_SaleBillLines_SaleBills_SaleBillId",
                        column: x => x.SaleBillId,
                        principalTable: "SaleBills",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SalesReturns record goods brought back. SaleBillId and CustomerId are both optional,
            // so a return need not name a bill or a customer row, and CustomerName is kept on the
            // return itself. Reason is free text of up to 200 characters, unlike the integer
            // Reason on StockAdjustments. RefundMode is an unchecked INTEGER.
            migrationBuilder.CreateTable(
                name: "SalesReturns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaleBillId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    RefundMode = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    InterState = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxInclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundOff = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Returns follow the header key pattern, and IX_SalesReturns_SerialNumber
                    // keeps each SerialNumber unique.
                    table.PrimaryKey("PK_SalesReturns", x => x.Id);
                    // The customer link has no delete action, so a customer named by a return
                    // cannot be deleted while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_SalesReturns_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id");
                    // The bill link also has no delete action, so a bill that has returns against
                    // it cannot be deleted until those references are cleared.
                    table.ForeignKey(
                        name: "FK_SalesReturns_SaleBills_SaleBillId",
                        column: x => x.SaleBillId,
                        principalTable: "SaleBills",
                        principalColumn: "Id");
                    // Deleting a location cascades to its returns and, from there, to their
                    // SalesReturnLines.
                    table.ForeignKey(
                        name: "FK_SalesReturns_StockLocations_LocationId",
                        column: x => x.LocationId,
                        principalTable: "StockLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SalesReturnLines repeat the shared line layout under SalesReturnId.
            migrationBuilder.CreateTable(
                name: "SalesReturnLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SalesReturnId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 2, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    GstPercent = table.Column<decimal>(type: "decimal(5,2)", precision: 18, scale: 2, nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    BinId = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Return lines use the same AUTOINCREMENT key pattern.
                    table.PrimaryKey("PK_SalesReturnLines", x => x.Id);
                    // A product delete removes its return lines too, without changing the return
                    // header.
                    table.ForeignKey(
                        name: "FK_SalesReturnLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a return removes its lines; this is the last link in the
                    // location-to-return cascade.
                    table.ForeignKey(
                        name: "FK_SalesReturnLines_SalesReturns_SalesReturnId",
                        column: x => x.SalesReturnId,
                        principalTable: "SalesReturns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds one counter row per key, each with NextValue 1, so on a fresh database every
            // key starts at 1. The insert runs after NumberSequences exists. Because Key is the
            // primary key, repeating a key in this list, or running the insert against a table
            // that already holds one of these keys, fails with a constraint error.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "PickingList", 1 },
                    { "PosBranch", 1 },
                    { "PosBrand", 1 },
                    { "PosCategory", 1 },
                    { "PosCustomer", 1 },
                    { "PosLocation", 1 },
                    { "PosProduct", 1 },
                    { "PosSupplier", 1 },
                    { "SaleBill", 1 },
                    { "SalesOrder", 1 },
                    { "SalesReturn", 1 },
                    { "StockAdjustment", 1 },
                    { "StockInward", 1 },
                    { "StockTransfer", 1 }
                });

            // Unique index: a second branch with the same SerialNumber fails on insert or update
            // with a unique constraint error.
            migrationBuilder.CreateIndex(
                name: "IX_Branches_SerialNumber",
                table: "Branches",
                column: "SerialNumber",
                unique: true);

            // Brands get the same uniqueness rule on SerialNumber, so duplicates are rejected by
            // the database itself.
            migrationBuilder.CreateIndex(
                name: "IX_Brands_SerialNumber",
                table: "Brands",
                column: "SerialNumber",
                unique: true);

            // Customer serial numbers are unique in the same way, so a repeated SerialNumber
            // aborts the write.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_SerialNumber",
                table: "Customers",
                column: "SerialNumber",
                unique: true);

            // This index is not unique; it speeds lookups by user and form key but allows many
            // drafts per pair.
            migrationBuilder.CreateIndex(
                name: "IX_FormDrafts_UserName_FormKey",
                table: "FormDrafts",
                columns: new[] { "UserName", "FormKey" });

            // Category serial numbers are unique, so a repeated SerialNumber is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_ProductCategories_SerialNumber",
                table: "ProductCategories",
                column: "SerialNumber",
                unique: true);

            // A plain index on the foreign key. SQLite uses it to find referencing products when a
            // brand is deleted, instead of scanning Products.
            migrationBuilder.CreateIndex(
                name: "IX_Products_BrandId",
                table: "Products",
                column: "BrandId");

            // Same for CategoryId, so checking a category delete does not scan every product.
            migrationBuilder.CreateIndex(
                name: "IX_Products_CategoryId",
                table: "Products",
                column: "CategoryId");

            // Product serial numbers are unique; Code has no index here, so the database does not
            // stop two products from sharing a Code.
            migrationBuilder.CreateIndex(
                name: "IX_Products_SerialNumber",
                table: "Products",
                column: "SerialNumber",
                unique: true);

            // Indexes the product link so a product delete can find the bill lines it cascades to
            // without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_SaleBillLines_ProductId",
                table: "SaleBillLines",
                column: "ProductId");

            // Indexes the parent link so loading or cascading a bill's lines does not scan the
            // whole line table.
            migrationBuilder.CreateIndex(
                name: "IX_SaleBillLines_SaleBillId",
                table: "SaleBillLines",
                column: "SaleBillId");

            // Indexes the optional customer link, used when checking whether a customer still has
            // bills.
            migrationBuilder.CreateIndex(
                name: "IX_SaleBills_CustomerId",
                table: "SaleBills",
                column: "CustomerId");

            // Indexes the location link, which a location delete uses to find bills to cascade.
            migrationBuilder.CreateIndex(
                name: "IX_SaleBills_LocationId",
                table: "SaleBills",
                column: "LocationId");

            // Only SalesOrderId1 is indexed, since it is the column that carries the foreign key
            // to SalesOrders.
            migrationBuilder.CreateIndex(
                name: "IX_SaleBills_SalesOrderId1",
                table: "SaleBills",
                column: "SalesOrderId1");

            // Bill serial numbers are unique, so a repeated SerialNumber aborts the insert or
            // update.
            migrationBuilder.CreateIndex(
                name: "IX_SaleBills_SerialNumber",
                table: "SaleBills",
                column: "SerialNumber",
                unique: true);

            // Indexes order lines by product for the product cascade.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderLines_ProductId",
                table: "SalesOrderLines",
                column: "ProductId");

            // Indexes order lines by their order, used when loading an order's lines and when
            // cascading an order delete.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderLines_SalesOrderId",
                table: "SalesOrderLines",
                column: "SalesOrderId");

            // Indexes orders by customer, the path a customer delete cascades along.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_CustomerId",
                table: "SalesOrders",
                column: "CustomerId");

            // Indexes orders by location for the location cascade.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_LocationId",
                table: "SalesOrders",
                column: "LocationId");

            // Order serial numbers are unique; a duplicate fails with a unique constraint error.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_SerialNumber",
                table: "SalesOrders",
                column: "SerialNumber",
                unique: true);

            // Indexes return lines by product for the product cascade.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnLines_ProductId",
                table: "SalesReturnLines",
                column: "ProductId");

            // Indexes return lines by their parent return.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnLines_SalesReturnId",
                table: "SalesReturnLines",
                column: "SalesReturnId");

            // Indexes returns by customer, used when checking whether a customer delete is
            // blocked.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturns_CustomerId",
                table: "SalesReturns",
                column: "CustomerId");

            // Indexes returns by location for the location cascade.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturns_LocationId",
                table: "SalesReturns",
                column: "LocationId");

            // Indexes returns by bill, which a bill delete checks before it is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturns_SaleBillId",
                table: "SalesReturns",
                column: "SaleBillId");

            // Return serial numbers are unique.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturns_SerialNumber",
                table: "SalesReturns",
                column: "SerialNumber",
                unique: true);

            // Indexes adjustment lines by product.
            migrationBuilder.CreateIndex(
                name: "IX_StockAdjustmentLines_ProductId",
                table: "StockAdjustmentLines",
                column: "ProductId");

            // Indexes adjustment lines by their parent adjustment.
            migrationBuilder.CreateIndex(
                name: "IX_StockAdjustmentLines_StockAdjustmentId",
                table: "StockAdjustmentLines",
                column: "StockAdjustmentId");

            // Indexes adjustments by location for the location cascade.
            migrationBuilder.CreateIndex(
                name: "IX_StockAdjustments_LocationId",
                table: "StockAdjustments",
                column: "LocationId");

            // Adjustment serial numbers are unique.
            migrationBuilder.CreateIndex(
                name: "IX_StockAdjustments_SerialNumber",
                table: "StockAdjustments",
                column: "SerialNumber",
                unique: true);

            // Indexes inward lines by product.
            migrationBuilder.CreateIndex(
                name: "IX_StockInwardLines_ProductId",
                table: "StockInwardLines",
                column: "ProductId");

            // Indexes inward lines by their parent inward.
            migrationBuilder.CreateIndex(
                name: "IX_StockInwardLines_StockInwardId",
                table: "StockInwardLines",
                column: "StockInwardId");

            // Indexes inwards by location for the location cascade.
            migrationBuilder.CreateIndex(
                name: "IX_StockInwards_LocationId",
                table: "StockInwards",
                column: "LocationId");

            // Inward serial numbers are unique; SupplierBillNo is not indexed or unique, so two
            // inwards may carry the same supplier bill number.
            migrationBuilder.CreateIndex(
                name: "IX_StockInwards_SerialNumber",
                table: "StockInwards",
                column: "SerialNumber",
                unique: true);

            // Indexes inwards by supplier, the second cascade path into this table.
            migrationBuilder.CreateIndex(
                name: "IX_StockInwards_SupplierId",
                table: "StockInwards",
                column: "SupplierId");

            // Indexes locations by branch, used when checking whether a branch delete is blocked.
            migrationBuilder.CreateIndex(
                name: "IX_StockLocations_BranchId",
                table: "StockLocations",
                column: "BranchId");

            // Location serial numbers are unique.
            migrationBuilder.CreateIndex(
                name: "IX_StockLocations_SerialNumber",
                table: "StockLocations",
                column: "SerialNumber",
                unique: true);

            // Indexes movements by location. Movement tables can grow large, so without this index
            // every location delete would scan them all.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_LocationId",
                table: "StockMovements",
                column: "LocationId");

            // Indexes movements by product for the same reason on product deletes. Neither index
            // covers Date or SourceId, so lookups by those columns scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_ProductId",
                table: "StockMovements",
                column: "ProductId");

            // Indexes transfer lines by product.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransferLines_ProductId",
                table: "StockTransferLines",
                column: "ProductId");

            // Indexes transfer lines by their parent transfer.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransferLines_StockTransferId",
                table: "StockTransferLines",
                column: "StockTransferId");

            // Indexes transfers by the LocationId end, which cascades on delete.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransfers_LocationId",
                table: "StockTransfers",
                column: "LocationId");

            // Transfer serial numbers are unique.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransfers_SerialNumber",
                table: "StockTransfers",
                column: "SerialNumber",
                unique: true);

            // Indexes the ToLocationId end, which SQLite consults to enforce the Restrict rule
            // when a location is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransfers_ToLocationId",
                table: "StockTransfers",
                column: "ToLocationId");

            // Supplier serial numbers are unique. This is the last index, and with it every table
            // that has a SerialNumber column enforces uniqueness on it.
            migrationBuilder.CreateIndex(
                name: "IX_Suppliers_SerialNumber",
                table: "Suppliers",
                column: "SerialNumber",
                unique: true);
        }
    }
}
