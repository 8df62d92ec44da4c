/*
 * Adds a hostel, mess and visitor module to the SQLite schema, and Down removes it again. Up first
 * adds nine on/off switches and one location code to Settings. It then creates nine tables, each
 * after the tables its foreign keys point at: Kitchens before Hostels, MealCounts and MealMenus;
 * Hostels before HostelRooms and Newspapers; HostelRooms before HostelAllotments. Next it seeds
 * seven NumberSequences rows and builds the indexes, including a unique index on every
 * SerialNumber column. Down reverses this, dropping dependent tables before the tables they
 * reference, then deleting the seeded rows and the Settings columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Education.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddHostels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each switch column is NOT NULL with a default of false. Rows already in Settings
            // therefore receive 0, and every new feature starts switched off. The bool is stored
            // as an SQLite INTEGER holding 0 or 1.
            migrationBuilder.AddColumn<bool>(
                name: "CanteenEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // This is the only new Settings column that may be null. It has no default, so
            // existing rows get NULL. The 20-character limit belongs to the model, because SQLite
            // does not enforce lengths on TEXT columns.
            migrationBuilder.AddColumn<string>(
                name: "CanteenLocationCode",
                table: "Settings",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // This follows the same non-null, default-false pattern as CanteenEnabled, so adding
            // it never fails on a Settings table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "HostelFeesEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "HostelOutPassEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "HostelVisitorsEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // This is a separate column from the HostelFees, HostelOutPass and HostelVisitors
            // switches, and the schema does not tie them together. Any of those can be 1 while
            // this one is 0.
            migrationBuilder.AddColumn<bool>(
                name: "HostelsEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "MealCountEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "MessEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "NewspapersEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // This is the last of the nine switch columns. Down drops all nine, together with
            // CanteenLocationCode, as its final steps.
            migrationBuilder.AddColumn<bool>(
                name: "WeeklyMenuEnabled",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Each row links a visitor to a student. InAt is required and OutAt is nullable, so a
            // visit can be stored before its end time is known. The Sqlite:Autoincrement
            // annotation makes Id an AUTOINCREMENT key, so ids of deleted rows are not handed out
            // again. DateTime values are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "HostelVisitors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    Relation = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    IdShown = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Purpose = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    InAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OutAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    VisitorName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. Uniqueness of SerialNumber comes
                    // later from IX_HostelVisitors_SerialNumber.
                    table.PrimaryKey("PK_HostelVisitors", x => x.Id);
                    // Restrict means a student who still has visitor rows cannot be deleted until
                    // those rows are removed. OutPasses and HostelAllotments guard Students the
                    // same way.
                    table.ForeignKey(
                        name: "FK_HostelVisitors_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Kitchens has no foreign keys of its own. That lets it be created before Hostels,
            // MealCounts and MealMenus, which all point at it. MonthlyMessFee declares precision
            // 18 and scale 2, meaning two decimal places such as 2500.50.
            migrationBuilder.CreateTable(
                name: "Kitchens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsCommon = table.Column<bool>(type: "INTEGER", nullable: false),
                    DiningHall = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DiningSeats = table.Column<int>(type: "INTEGER", nullable: false),
                    FoodType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    InCharge = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    MonthlyMessFee = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Code has no index, so the database does not stop two kitchens from sharing a
                    // code. Only SerialNumber is made unique, later in this method.
                    table.PrimaryKey("PK_Kitchens", x => x.Id);
                });

            // Reason and ExpectedBackAt are required, while ReturnedAt is nullable. A pass can
            // therefore exist before the student returns. Status is a plain INTEGER with no check
            // constraint, so the database accepts any integer value.
            migrationBuilder.CreateTable(
                name: "OutPasses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    Destination = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EscortName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    OutAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpectedBackAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReturnedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApprovedBy = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. The SerialNumber uniqueness comes
                    // later from IX_OutPasses_SerialNumber.
                    table.PrimaryKey("PK_OutPasses", x => x.Id);
                    // Restrict blocks deleting a student who still has out-pass rows.
                    table.ForeignKey(
                        name: "FK_OutPasses_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table must come after Kitchens, because KitchenId references it. It also points
            // at the Teachers table through WardenTeacherId. MonthlyRent is also defined on
            // HostelRooms, and nothing here links the two amounts.
            migrationBuilder.CreateTable(
                name: "Hostels",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    For = table.Column<int>(type: "INTEGER", nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    WardenName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    WardenPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    WardenTeacherId = table.Column<int>(type: "INTEGER", nullable: true),
                    KitchenId = table.Column<int>(type: "INTEGER", nullable: true),
                    MonthlyRent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    InTime = table.Column<string>(type: "TEXT", maxLength: 5, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Hostels is the parent of both HostelRooms and Newspapers. It therefore has
                    // to exist before either of those tables is created.
                    table.PrimaryKey("PK_Hostels", x => x.Id);
                    // No onDelete is given, so the default NoAction applies. While foreign key
                    // checks are on, deleting a kitchen that a hostel still references fails.
                    // KitchenId is nullable, so a hostel may have no kitchen at all.
                    table.ForeignKey(
                        name: "FK_Hostels_Kitchens_KitchenId",
                        column: x => x.KitchenId,
                        principalTable: "Kitchens",
                        principalColumn: "Id");
                    // WardenTeacherId is nullable and uses the default NoAction rule. WardenName
                    // and WardenPhone are separate free-text columns, so a warden can be recorded
                    // without any Teacher row.
                    table.ForeignKey(
                        name: "FK_Hostels_Teachers_WardenTeacherId",
                        column: x => x.WardenTeacherId,
                        principalTable: "Teachers",
                        principalColumn: "Id");
                });

            // These rows carry only UpdatedUtc and UpdatedBy, with no Created columns and no
            // SerialNumber. UpdatedUtc is NOT NULL, so every insert must set it. Expected, Served
            // and Guests are NOT NULL with no database default, so each one must be supplied.
            migrationBuilder.CreateTable(
                name: "MealCounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KitchenId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Meal = table.Column<int>(type: "INTEGER", nullable: false),
                    Expected = table.Column<int>(type: "INTEGER", nullable: false),
                    Served = table.Column<int>(type: "INTEGER", nullable: false),
                    Guests = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The only extra index is on KitchenId. The database itself therefore does not
                    // keep a single row per kitchen, date and meal.
                    table.PrimaryKey("PK_MealCounts", x => x.Id);
                    // Restrict blocks deleting a kitchen that still has meal-count rows.
                    table.ForeignKey(
                        name: "FK_MealCounts_Kitchens_KitchenId",
                        column: x => x.KitchenId,
                        principalTable: "Kitchens",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This is the smallest of the new tables, with no audit columns and no SerialNumber.
            // Items is an optional string of up to 300 characters, and Day and Meal are plain
            // integers.
            migrationBuilder.CreateTable(
                name: "MealMenus",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KitchenId = table.Column<int>(type: "INTEGER", nullable: false),
                    Day = table.Column<int>(type: "INTEGER", nullable: false),
                    Meal = table.Column<int>(type: "INTEGER", nullable: false),
                    Items = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    // As with MealCounts, only the primary key is declared. No unique index covers
                    // KitchenId, Day and Meal.
                    table.PrimaryKey("PK_MealMenus", x => x.Id);
                    // Restrict blocks deleting a kitchen that still has menu rows. Together with
                    // MealCounts and Hostels, this is why Down drops Kitchens only after those
                    // tables.
                    table.ForeignKey(
                        name: "FK_MealMenus_Kitchens_KitchenId",
                        column: x => x.KitchenId,
                        principalTable: "Kitchens",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Rooms belong to one hostel through a required HostelId. Beds is a required integer
            // with no range check. RoomNumber has no unique index, alone or per hostel.
            migrationBuilder.CreateTable(
                name: "HostelRooms",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    HostelId = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Floor = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    RoomType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Beds = table.Column<int>(type: "INTEGER", nullable: false),
                    MonthlyRent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. IX_HostelRooms_HostelId and
                    // IX_HostelRooms_SerialNumber are built after the seed rows.
                    table.PrimaryKey("PK_HostelRooms", x => x.Id);
                    // Restrict means a hostel with rooms cannot be deleted. Because allotments
                    // also restrict room deletion, the chain runs: allotments first, then rooms,
                    // then the hostel.
                    table.ForeignKey(
                        name: "FK_HostelRooms_Hostels_HostelId",
                        column: x => x.HostelId,
                        principalTable: "Hostels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // HostelId is nullable, so a newspaper row can exist without belonging to any hostel.
            // Name, Language and PlacedAt are required strings, and Copies and MonthlyCost are
            // required numbers.
            migrationBuilder.CreateTable(
                name: "Newspapers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    HostelId = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Language = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Copies = table.Column<int>(type: "INTEGER", nullable: false),
                    Agent = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    MonthlyCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PlacedAt = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. The SerialNumber uniqueness comes
                    // from IX_Newspapers_SerialNumber.
                    table.PrimaryKey("PK_Newspapers", x => x.Id);
                    // The default NoAction rule applies to this optional link. A hostel that still
                    // has newspapers pointing at it cannot be deleted while foreign key checks are
                    // on.
                    table.ForeignKey(
                        name: "FK_Newspapers_Hostels_HostelId",
                        column: x => x.HostelId,
                        principalTable: "Hostels",
                        principalColumn: "Id");
                });

            // This table is created last, because it depends on both HostelRooms and Students.
            // FromDate is required and VacatedOn is nullable, so an open allotment has no
            // VacatedOn. Nothing in the schema limits BedNumber to the room's Beds count or stops
            // two open allotments from sharing a bed.
            migrationBuilder.CreateTable(
                name: "HostelAllotments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: false),
                    BedNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    FromDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    VacatedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TakesMess = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. IX_HostelAllotments_RoomId,
                    // IX_HostelAllotments_StudentId and IX_HostelAllotments_SerialNumber are
                    // created further down.
                    table.PrimaryKey("PK_HostelAllotments", x => x.Id);
                    // Restrict blocks deleting a room that still has allotment rows, including
                    // ones that have been vacated.
                    table.ForeignKey(
                        name: "FK_HostelAllotments_HostelRooms_RoomId",
                        column: x => x.RoomId,
                        principalTable: "HostelRooms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict blocks deleting a student who has any allotment rows.
                    table.ForeignKey(
                        name: "FK_HostelAllotments_Students_StudentId",
                        column: x => x.StudentId,
                        principalTable: "Students",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This seeds seven keys, each with NextValue 1. They match the seven new tables that
            // have a SerialNumber column, while MealCounts and MealMenus have none. Down deletes
            // exactly these keys.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "EduHostel", 1 },
                    { "EduHostelAllotment", 1 },
                    { "EduHostelRoom", 1 },
                    { "EduHostelVisitor", 1 },
                    { "EduKitchen", 1 },
                    { "EduNewspaper", 1 },
                    { "EduOutPass", 1 }
                });

            // SQLite does not create indexes for foreign key columns by itself. Each FK index here
            // lets lookups by the key, and the Restrict check when a parent row is deleted, avoid
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_HostelAllotments_RoomId",
                table: "HostelAllotments",
                column: "RoomId");

            // SerialNumber is NOT NULL, so SQLite's rule that NULLs are distinct never applies
            // here. Every row must carry a serial that no other allotment has. The tables are
            // still empty at this point, so building a unique index cannot fail.
            migrationBuilder.CreateIndex(
                name: "IX_HostelAllotments_SerialNumber",
                table: "HostelAllotments",
                column: "SerialNumber",
                unique: true);

            // This index serves finding a student's allotments and the Restrict check when a
            // student is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_HostelAllotments_StudentId",
                table: "HostelAllotments",
                column: "StudentId");

            // This index backs listing a hostel's rooms and the Restrict check on hostel deletion.
            migrationBuilder.CreateIndex(
                name: "IX_HostelRooms_HostelId",
                table: "HostelRooms",
                column: "HostelId");

            // A second room with the same SerialNumber is rejected by the database.
            migrationBuilder.CreateIndex(
                name: "IX_HostelRooms_SerialNumber",
                table: "HostelRooms",
                column: "SerialNumber",
                unique: true);

            // KitchenId may be NULL, so this is a plain index. Many hostels may share one kitchen
            // or have none.
            migrationBuilder.CreateIndex(
                name: "IX_Hostels_KitchenId",
                table: "Hostels",
                column: "KitchenId");

            // Hostel serials must be distinct across all rows, including inactive ones, because
            // IsActive plays no part in the index.
            migrationBuilder.CreateIndex(
                name: "IX_Hostels_SerialNumber",
                table: "Hostels",
                column: "SerialNumber",
                unique: true);

            // This index supports the NoAction check when a Teachers row is deleted, and finding
            // hostels by their warden teacher.
            migrationBuilder.CreateIndex(
                name: "IX_Hostels_WardenTeacherId",
                table: "Hostels",
                column: "WardenTeacherId");

            // Each visitor row needs its own serial. A reused value makes the insert fail.
            migrationBuilder.CreateIndex(
                name: "IX_HostelVisitors_SerialNumber",
                table: "HostelVisitors",
                column: "SerialNumber",
                unique: true);

            // This index supports finding a student's visits and the Restrict check on Students.
            migrationBuilder.CreateIndex(
                name: "IX_HostelVisitors_StudentId",
                table: "HostelVisitors",
                column: "StudentId");

            // Kitchen serials are unique, while Code, as noted above, has no such rule.
            migrationBuilder.CreateIndex(
                name: "IX_Kitchens_SerialNumber",
                table: "Kitchens",
                column: "SerialNumber",
                unique: true);

            // This is a plain index, since many count rows per kitchen are expected over time.
            migrationBuilder.CreateIndex(
                name: "IX_MealCounts_KitchenId",
                table: "MealCounts",
                column: "KitchenId");

            // This is a plain index, so menu rows for one kitchen can be read without scanning the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_MealMenus_KitchenId",
                table: "MealMenus",
                column: "KitchenId");

            // NULL HostelId values are allowed and are indexed like any other value.
            migrationBuilder.CreateIndex(
                name: "IX_Newspapers_HostelId",
                table: "Newspapers",
                column: "HostelId");

            // Newspaper serials must be distinct, in the same way as the other six serial indexes.
            migrationBuilder.CreateIndex(
                name: "IX_Newspapers_SerialNumber",
                table: "Newspapers",
                column: "SerialNumber",
                unique: true);

            // Out-pass serials must be distinct across every status value.
            migrationBuilder.CreateIndex(
                name: "IX_OutPasses_SerialNumber",
                table: "OutPasses",
                column: "SerialNumber",
                unique: true);

            // This is the last index Up creates. It supports finding a student's passes and the
            // Restrict check on Students.
            migrationBuilder.CreateIndex(
                name: "IX_OutPasses_StudentId",
                table: "OutPasses",
                column: "StudentId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first: HostelAllotments and HostelVisitors are dropped before
            // HostelRooms and Hostels, so a foreign key to a parent never blocks a parent drop.
            migrationBuilder.DropTable(
                name: "HostelAllotments");

            // HostelVisitors refers only to Students, which Down leaves in place, so nothing here
            // blocks this drop.
            migrationBuilder.DropTable(
                name: "HostelVisitors");

            // MealCounts references Kitchens, so it has to be gone before Kitchens is dropped.
            migrationBuilder.DropTable(
                name: "MealCounts");

            // MealMenus likewise references Kitchens and is removed while Kitchens still exists.
            migrationBuilder.DropTable(
                name: "MealMenus");

            // Newspapers references Hostels through HostelId, so it is dropped before Hostels.
            migrationBuilder.DropTable(
                name: "Newspapers");

            // OutPasses refers only to Students. Its place in this order does not depend on the
            // other new tables.
            migrationBuilder.DropTable(
                name: "OutPasses");

            // HostelRooms is dropped before Hostels; the rooms table is treated as dependent on
            // the hostels table.
            migrationBuilder.DropTable(
                name: "HostelRooms");

            // Hostels is dropped once HostelRooms and Newspapers are gone, and before Kitchens,
            // because Hostels.KitchenId references Kitchens.
            migrationBuilder.DropTable(
                name: "Hostels");

            // Kitchens goes last among the tables, after MealCounts and MealMenus, which are
            // dropped earlier.
            migrationBuilder.DropTable(
                name: "Kitchens");

            // Removes the numbering sequence rows that Up seeded. Each call deletes by the "Key"
            // column, so a key with no row deletes nothing.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostel");

            // This uses the same delete-by-Key pattern as the call above, for the allotment
            // sequence.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostelAllotment");

            // This removes the room sequence row seeded with NextValue 1. Whatever value it has
            // reached by now is lost.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostelRoom");

            // This deletes the visitor sequence key.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduHostelVisitor");

            // This deletes the kitchen sequence key.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduKitchen");

            // This deletes the newspaper sequence key.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduNewspaper");

            // This is the last of the seven seeded keys. After this call, NumberSequences no
            // longer holds any row that Up added.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "EduOutPass");

            // These settings columns are the feature switches added in Up. Dropping them discards
            // any stored switch values, and they come back only with their defaults if Up runs
            // again.
            migrationBuilder.DropColumn(
                name: "CanteenEnabled",
                table: "Settings");

            // This is the only nullable column Up added. Any stored location codes are lost here.
            migrationBuilder.DropColumn(
                name: "CanteenLocationCode",
                table: "Settings");

            // Hostel fee switch values are discarded along with this column.
            migrationBuilder.DropColumn(
                name: "HostelFeesEnabled",
                table: "Settings");

            // This drops the out-pass switch, whose OutPasses table was already removed above.
            migrationBuilder.DropColumn(
                name: "HostelOutPassEnabled",
                table: "Settings");

            // This drops the visitor switch, whose HostelVisitors table was already removed above.
            migrationBuilder.DropColumn(
                name: "HostelVisitorsEnabled",
                table: "Settings");

            // This drops the main hostel switch. The Hostels table itself is already gone at this
            // point.
            migrationBuilder.DropColumn(
                name: "HostelsEnabled",
                table: "Settings");

            // This drops the meal-count switch, after the MealCounts table was removed.
            migrationBuilder.DropColumn(
                name: "MealCountEnabled",
                table: "Settings");

            // This drops the mess switch.
            migrationBuilder.DropColumn(
                name: "MessEnabled",
                table: "Settings");

            // This drops the newspaper switch, after the Newspapers table was removed.
            migrationBuilder.DropColumn(
                name: "NewspapersEnabled",
                table: "Settings");

            // This is the final step of Down. It leaves Settings with only the columns it had
            // before Up ran.
            migrationBuilder.DropColumn(
                name: "WeeklyMenuEnabled",
                table: "Settings");
        }
    }
}
