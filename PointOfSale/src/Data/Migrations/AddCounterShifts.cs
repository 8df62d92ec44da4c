/*
 * Describes the whole entity model as it stands once AddCounterShifts has been applied. EF Core
 * uses this as the migration's target model and compares it with later models when the next
 * migration is scaffolded. BuildTargetModel works in three passes. First it declares each entity's
 * columns, key, indexes, table name and seed rows. Then it declares every relationship with its
 * foreign key, whether it is required, and its delete behavior. Last it adds the collection
 * navigations on the parent documents. Entities are named by string rather than by CLR type, so
 * this model stays fixed whatever the model classes look like. DateTime stored as TEXT and bool
 * stored as INTEGER are the SQLite provider's mappings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PointOfSale.Data.Migrations;

[DbContext(typeof(PointOfSaleDbContext))]
[Migration("20261115090000_AddCounterShifts")]
public partial class AddCounterShifts : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, so keep this parameterless.
    /// </summary>
    public AddCounterShifts()
    {
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

        // Holds saved form drafts: each row carries a user name, a form key, a label, the time it
        // was saved and the form payload as Json. The entity sits in the Best.Core.Entry namespace
        // rather than PointOfSale.Models, but it belongs to the same context model and gets its
        // own FormDrafts table.
        modelBuilder.Entity("Best.Core.Entry.FormDraft", b =>
            {
                // ValueGeneratedOnAdd on an INTEGER key lets the database assign Id on insert. EF
                // reads the new value back during SaveChanges, so a new row is added with Id left
                // at 0.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Required, with a cap of 100 characters in the model. SQLite ignores the declared
                // length and EF Core does not check lengths when saving, so a longer value is
                // stored unless code checks it before SaveChanges.
                b.Property<string>("FormKey")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // Has no HasMaxLength, so the column is unbounded TEXT: the whole serialized draft
                // goes here, and it may not be null.
                b.Property<string>("Json")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Label")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // A non-nullable DateTime kept as TEXT. Filters and ORDER BY on SavedUtc run in
                // SQL as comparisons of the stored text.
                b.Property<DateTime>("SavedUtc")
                    .HasColumnType("TEXT");

                // The 256-character cap on user names recurs on every CreatedBy, UpdatedBy and
                // similar user column below, so the same user name fits in all of them.
                b.Property<string>("UserName")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // A composite, non-unique index on (UserName, FormKey), so one user may keep
                // several drafts for the same form key. UserName is the leading column, so the
                // index also serves filters on UserName alone, but not filters on FormKey alone.
                b.HasIndex("UserName", "FormKey");

                // The table name is given explicitly. Raw SQL must use FormDrafts whatever the
                // entity is called.
                b.ToTable("FormDrafts");
            });

        // Holds named counters. Each row pairs a string Key with the next integer to hand out for
        // that key. The key is a plain string with no value generation, so every row must be
        // inserted with its Key already set.
        modelBuilder.Entity("Best.Core.Entry.NumberSequence", b =>
            {
                // Key is the primary key (see HasKey below). It has no IsRequired call, but a key
                // column can never be null, and two rows can never share a Key.
                b.Property<string>("Key")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // A 32-bit int, so the largest value it can hold is 2,147,483,647. Whatever code
                // reads and advances it owns that range.
                b.Property<int>("NextValue")
                    .HasColumnType("INTEGER");

                // A natural string key rather than a generated integer, so lookups go straight to
                // a row by name, for example the row whose Key is SaleBill.
                b.HasKey("Key");

                // Maps to the NumberSequences table; the seed rows below are written into it.
                b.ToTable("NumberSequences");

                // Seed data: these 19 rows are part of the model. EF inserts them when the schema
                // is created and matches them by Key against later models, so changing a NextValue
                // here or dropping a key would become an update or delete in the next migration.
                // Each Key may appear only once, because EF rejects seed rows that share a primary
                // key. Anonymous objects are used so the seed does not depend on a CLR type, and
                // every sequence starts at NextValue = 1.
                b.HasData(
                    new
                    {
                        Key = "PosBrand",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosCategory",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosLocation",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosProduct",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosCustomer",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosSupplier",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "SaleBill",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "SalesOrder",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PickingList",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "SalesReturn",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "StockInward",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "StockAdjustment",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "StockTransfer",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosCollection",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosSupplierPayment",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "SupplierReturn",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosCounter",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "CounterShift",
                        NextValue = 1
                    },
                    new
                    {
                        Key = "PosBranch",
                        NextValue = 1
                    });
            });

        // Brands. Code (up to 20 characters) and Name are required, and IsActive is a flag.
        // CreatedBy, CreatedUtc, UpdatedBy and UpdatedUtc form the audit set that recurs on most
        // master and document tables below.
        modelBuilder.Entity("PointOfSale.Models.Brand", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Code is required but not indexed. Nothing in the schema stops two brands sharing
                // a code; only SerialNumber is unique.
                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // CreatedUtc is non-nullable, so an unset value is saved as DateTime.MinValue
                // rather than null. UpdatedUtc, below, is a nullable DateTime? and may be null.
                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                // A bool stored in an INTEGER column as 0 or 1. Raw SQL filters must compare
                // against those numbers.
                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // Required, up to 30 characters, and backed by the unique index below, so every
                // brand needs a serial number and no two brands may share one.
                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // Nullable, so a brand row can exist with no update time and no UpdatedBy.
                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // A unique index on SerialNumber. Inserting a brand, or changing one, so that it
                // shares another brand's serial makes SaveChanges fail with a DbUpdateException
                // from the constraint. The same rule holds on every table below that has a unique
                // SerialNumber index.
                b.HasIndex("SerialNumber")
                    .IsUnique();

                // Maps to the Brands table; products reach it through their optional BrandId.
                b.ToTable("Brands");
            });

        // Counter shifts. Each row ties a required Cashier to a counter through the required
        // CounterId, and records opening and counted cash, bill count, sales split by channel
        // (cash, card, Upi, credit, salary, other), cash collections and refunds, expected cash,
        // difference, and acceptance and handover details. Bills, returns and collections can
        // point back to a shift through their own nullable CounterShiftId.
        modelBuilder.Entity("PointOfSale.Models.CounterShift", b =>
            {
                // Generated integer key. SaleBills, SalesReturns and Collections store this Id in
                // their CounterShiftId columns.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // AcceptedAt and AcceptedBy are both nullable, so a shift can exist with neither
                // set. The schema does not require the two to be set together.
                b.Property<DateTime?>("AcceptedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("AcceptedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // A stored count, not derived by the database. Whatever writes it must keep it in
                // step with the bills linked to the shift.
                b.Property<int>("BillCount")
                    .HasColumnType("INTEGER");

                // Every money column on this entity uses decimal(18,2): 18 digits in all, 2 after
                // the point, for example 1234.50. SQLite does not enforce the numbers in a type
                // name, so the scale of stored values depends on what the app writes.
                b.Property<decimal>("CardSales")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("CashCollections")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Optional text of up to 200 characters, kept apart from the decimal CountedCash
                // column.
                b.Property<string>("CashCount")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // CashRefunds and CashCollections sit beside the sales columns as separate stored
                // amounts. The database computes none of them.
                b.Property<decimal>("CashRefunds")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("CashSales")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // The only required text on a shift besides SerialNumber. Up to 256 characters,
                // the same cap as the audit user columns.
                b.Property<string>("Cashier")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // ClosedAt is nullable while OpenedAt is not, so a row with no ClosedAt is
                // allowed. Nothing in the schema requires ClosedAt to come after OpenedAt.
                b.Property<DateTime?>("ClosedAt")
                    .HasColumnType("TEXT");

                b.Property<decimal>("CountedCash")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // A required foreign key to PosCounter, tied up in the relationship pass below and
                // indexed further down.
                b.Property<int>("CounterId")
                    .HasColumnType("INTEGER");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // The audit timestamp is separate from OpenedAt. The two may differ, and the
                // schema does not link them.
                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("CreditSales")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Difference, ExpectedCash and CountedCash are all plain stored columns with no
                // computed-column definition. The code that fills them must keep them consistent
                // with one another.
                b.Property<decimal>("Difference")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // ExpectedCash uses the same decimal(18,2) type as every other money figure on the
                // shift.
                b.Property<decimal>("ExpectedCash")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("HandedTo")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // HandoverRole and Status are INTEGER columns. If the model properties are enums,
                // they are saved as their underlying numbers, so renumbering enum members would
                // change the meaning of existing rows.
                b.Property<int>("HandoverRole")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // OpenedAt is non-nullable, so every shift has an opening time; an unset value
                // saves as DateTime.MinValue.
                b.Property<DateTime>("OpenedAt")
                    .HasColumnType("TEXT");

                // OpeningCash is non-nullable, so a shift opened without one stores 0.00.
                b.Property<decimal>("OpeningCash")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("OtherSales")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int?>("ReceivedFromShiftId")
                    .HasColumnType("INTEGER");

                // SalarySales is one channel among the per-channel sales columns. The schema holds
                // no total that must equal their sum; SalesTotal is stored separately.
                b.Property<decimal>("SalarySales")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("SalesTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Required and unique through the index below, as on every document table.
                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                // Status is stored as an integer. No CHECK constraint limits which values may
                // appear.
                b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("UpiSales")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                // A non-unique index on CounterId. Many shifts may share a counter, and lookups of
                // one counter's shifts avoid a full table scan.
                b.HasIndex("CounterId");

                // Unique SerialNumber. A second shift with an existing serial is rejected at
                // SaveChanges.
                b.HasIndex("SerialNumber")
                    .IsUnique();

                // Maps to the CounterShifts table.
                b.ToTable("CounterShifts");
            });

        // Branches. The entity PosBranch maps to the table Branches, so raw SQL must use that
        // name. Only Code, Name and SerialNumber are required; address, contact, Gstin and state
        // fields are optional.
        modelBuilder.Entity("PointOfSale.Models.PosBranch", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("AddressLine1")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AddressLine2")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("City")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // Required and capped at 6 characters, shorter than the 20-character Code on
                // brands, counters and locations.
                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(6)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Email")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // Gstin is capped at 15 characters here and on customers, suppliers and sale
                // bills, so the value fits every table it is copied to.
                b.Property<string>("Gstin")
                    .HasMaxLength(15)
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("Phone")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                // StateCode holds at most 2 characters and StateName up to 50. Both are optional
                // and nothing ties one to the other.
                b.Property<string>("StateCode")
                    .HasMaxLength(2)
                    .HasColumnType("TEXT");

                b.Property<string>("StateName")
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Branches have a unique SerialNumber only; neither Code nor Name is constrained.
                b.HasIndex("SerialNumber")
                    .IsUnique();

                // The table name differs from the class name; see the note on the entity.
                b.ToTable("Branches");
            });

        // Collections (table Collections). An amount received from a customer, with payment mode
        // and reference. CustomerId is required, while SaleBillId and CounterShiftId are nullable,
        // so a collection can stand without a bill or a shift.
        modelBuilder.Entity("PointOfSale.Models.PosCollection", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Nullable. Once the foreign key below is in place, the column can hold only the
                // Id of an existing CounterShift, or null.
                b.Property<int?>("CounterShiftId")
                    .HasColumnType("INTEGER");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                // Required customer link. Deleting the customer cascades to these rows; see the
                // relationship pass.
                b.Property<int>("CustomerId")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // PaymentMode is an INTEGER code with no CHECK constraint. The same column appears
                // on sale bills and supplier payments.
                b.Property<int>("PaymentMode")
                    .HasColumnType("INTEGER");

                b.Property<string>("PaymentReference")
                    .HasMaxLength(60)
                    .HasColumnType("TEXT");

                // Optional bill link. Deleting a bill does not delete the collection, as shown in
                // the relationship pass.
                b.Property<int?>("SaleBillId")
                    .HasColumnType("INTEGER");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // One non-unique index per foreign key column (shift, customer, bill), so joins
                // and filters on each are indexed. Only SerialNumber, below, is unique.
                b.HasIndex("CounterShiftId");

                b.HasIndex("CustomerId");

                b.HasIndex("SaleBillId");

                // Unique serial for collections.
                b.HasIndex("SerialNumber")
                    .IsUnique();

                // The entity PosCollection maps to the table Collections.
                b.ToTable("Collections");
            });

        // Counters (table Counters). Each counter belongs to exactly one stock location through
        // the required LocationId, and shifts hang off counters.
        modelBuilder.Entity("PointOfSale.Models.PosCounter", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                // A required foreign key to StockLocation with cascade delete, so removing a
                // location removes its counters.
                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // An index on LocationId, so listing the counters at one location uses the index.
                b.HasIndex("LocationId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // The entity PosCounter maps to the table Counters.
                b.ToTable("Counters");
            });

        // Customers. Only Name (up to 150 characters) and SerialNumber are required, and
        // InterState is stored as a per-customer flag.
        modelBuilder.Entity("PointOfSale.Models.PosCustomer", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Address")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("City")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Email")
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                // An optional tax identifier, capped at 15 characters like the branch and supplier
                // columns.
                b.Property<string>("Gstin")
                    .HasMaxLength(15)
                    .HasColumnType("TEXT");

                // InterState also appears on every document header. The schema stores the two
                // separately and does not copy one into the other.
                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                b.Property<string>("Phone")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // The entity PosCustomer maps to the table Customers.
                b.ToTable("Customers");
            });

        // Postings (table Postings). Voucher details (id, number, date, year name, amount, status,
        // reversal number) sit beside a reference to a source document through SourceKind,
        // SourceId and SourceSerial. No foreign keys are declared, so the database does not check
        // that the source exists, and deleting a source document leaves its postings in place.
        modelBuilder.Entity("PointOfSale.Models.PosPosting", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Optional text of up to 200 characters. It has no index and no uniqueness, so the
                // schema allows equal fingerprints on several rows.
                b.Property<string>("Fingerprint")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("PostedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("PostedUtc")
                    .HasColumnType("TEXT");

                // Optional and capped at 20 characters, the same cap as VoucherNumber and
                // SourceSerial.
                b.Property<string>("ReversalVoucherNumber")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<int>("SourceId")
                    .HasColumnType("INTEGER");

                // SourceKind and SourceId together name the source row. SourceId alone can repeat
                // across kinds, since each kind has its own Id range.
                b.Property<string>("SourceKind")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("SourceSerial")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // Status is an INTEGER with no constraint on its values.
                b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("VoucherDate")
                    .HasColumnType("TEXT");

                // VoucherId is a non-nullable int with no foreign key in this model, so a row
                // always stores some number, 0 if none was set.
                b.Property<int>("VoucherId")
                    .HasColumnType("INTEGER");

                b.Property<string>("VoucherNumber")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // YearName is optional text of up to 30 characters.
                b.Property<string>("YearName")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Postings has only its primary key; unlike the document tables it has no
                // SerialNumber column and no unique index.
                b.ToTable("Postings");
            });

        // Settings (table Settings). A row of ledger head codes and switches. Every head code is a
        // string of up to 20 characters, and all are required except BankHeadCode.
        modelBuilder.Entity("PointOfSale.Models.PosSettings", b =>
            {
                // Id has no ValueGeneratedOnAdd, so the database never assigns it. A Settings row
                // must be inserted with an explicit Id, and inserting the same Id twice fails on
                // the primary key.
                b.Property<int>("Id")
                    .HasColumnType("INTEGER");

                // AutoPost is a bool stored as 0 or 1.
                b.Property<bool>("AutoPost")
                    .HasColumnType("INTEGER");

                b.Property<string>("BankHeadCode")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("CashHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // CounterMode is an INTEGER code; the schema does not limit its values.
                b.Property<int>("CounterMode")
                    .HasColumnType("INTEGER");

                // The column type is decimal(5,2) while the precision facet says 18,2, and the
                // explicit column type is the one written into the table definition. decimal(5,2)
                // describes values up to 999.99, for example 12.50, though SQLite does not enforce
                // that bound.
                b.Property<decimal>("IncentivePercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<string>("InputCgstHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("InputIgstHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("InputSgstHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("OtherChargesHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("OutputCgstHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("OutputIgstHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("OutputSgstHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("PayableHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("PurchasesHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("ReceivableHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("RoundOffHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("SalesHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("SalesReturnHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("StaffRecoveryHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("StockLossHeadCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // A single integer key with no generation; see the note on Id.
                b.HasKey("Id");

                // The entity PosSettings maps to the table Settings.
                b.ToTable("Settings");
            });

        // Suppliers (table Suppliers). The same shape as customers: name, contact, address, Gstin,
        // the InterState and IsActive flags, and a unique serial.
        modelBuilder.Entity("PointOfSale.Models.PosSupplier", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Address")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("City")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Email")
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                b.Property<string>("Gstin")
                    .HasMaxLength(15)
                    .HasColumnType("TEXT");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                b.Property<string>("Phone")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                // Generated key. Supplier payments, stock inwards and supplier returns all
                // reference it with cascade delete.
                b.HasKey("Id");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // The entity PosSupplier maps to the table Suppliers.
                b.ToTable("Suppliers");
            });

        // Supplier payments (table SupplierPayments). Each row has a required SupplierId, an
        // amount, a document date, a payment mode and reference, and notes. Unlike collections it
        // has no shift or bill link.
        modelBuilder.Entity("PointOfSale.Models.PosSupplierPayment", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<int>("PaymentMode")
                    .HasColumnType("INTEGER");

                b.Property<string>("PaymentReference")
                    .HasMaxLength(60)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                // Required supplier link, indexed below. Deleting the supplier deletes its
                // payments.
                b.Property<int>("SupplierId")
                    .HasColumnType("INTEGER");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // A non-unique index on SupplierId, so one supplier's payments can be read without
                // a scan.
                b.HasIndex("SupplierId");

                // The entity PosSupplierPayment maps to the table SupplierPayments.
                b.ToTable("SupplierPayments");
            });

        // Products. BrandId and CategoryId are optional, and Code (40), Name (150) and Unit (20)
        // are required. Each row also holds prices, a tax percent, pack size and unit, reorder
        // level, shelf life, a clearance discount and a default bin.
        modelBuilder.Entity("PointOfSale.Models.Product", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Optional bin, up to 30 characters. Document lines carry their own BinId of the
                // same width.
                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<int?>("BrandId")
                    .HasColumnType("INTEGER");

                b.Property<int?>("CategoryId")
                    .HasColumnType("INTEGER");

                // Like IncentivePercent, the explicit decimal(5,2) type governs the column while
                // the precision facet reads 18,2. A value such as 15.00 fits the declared type.
                b.Property<decimal>("ClearanceDiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<decimal>("CostPrice")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                // GstPercent is decimal(18,2) on products but decimal(5,2) on every document line
                // table, so a copied value keeps its number while the declared width differs.
                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("HsnCode")
                    .HasMaxLength(10)
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                // IsPerishable and ShelfLifeDays are independent columns. The schema neither
                // requires a shelf life for perishable items nor clears it for others.
                b.Property<bool>("IsPerishable")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Mrp")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                // PackSize is a decimal, so fractional packs such as 0.50 can be stored. PackUnit
                // is optional text.
                b.Property<decimal>("PackSize")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("PackUnit")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<decimal>("ReorderLevel")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("SalePrice")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                // ShelfLifeDays is a non-nullable int, so 0 is stored when none is given.
                b.Property<int>("ShelfLifeDays")
                    .HasColumnType("INTEGER");

                b.Property<string>("Unit")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("BrandId");

                b.HasIndex("CategoryId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // Maps to the Products table. Every document line table and StockMovements
                // reference it with cascade delete.
                b.ToTable("Products");
            });

        // Product categories (table ProductCategories). Name and SerialNumber are required, and
        // nothing else besides the flag and audit columns.
        modelBuilder.Entity("PointOfSale.Models.ProductCategory", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // Products reach this table through their optional CategoryId.
                b.ToTable("ProductCategories");
            });

        // Sale bills. Each header holds an optional CustomerId plus the customer name, phone and
        // Gstin stored on the bill itself, so a bill can carry a name without a customer row. It
        // also has a required location, payment fields, Cgst/Sgst/Igst amounts, discount, other
        // charges, round-off and totals, and its line items live in SaleBillLines.
        modelBuilder.Entity("PointOfSale.Models.SaleBill", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // AmountReceived is stored separately from TotalAmount. The schema does not
                // require them to match.
                b.Property<decimal>("AmountReceived")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Nullable link to the shift the bill was made in, indexed below. Deleting the
                // shift does not delete the bill.
                b.Property<int?>("CounterShiftId")
                    .HasColumnType("INTEGER");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                // Customer details copied onto the bill are not linked to the customer row, so
                // later edits to the customer do not change them.
                b.Property<string>("CustomerGstin")
                    .HasMaxLength(15)
                    .HasColumnType("TEXT");

                b.Property<int?>("CustomerId")
                    .HasColumnType("INTEGER");

                b.Property<string>("CustomerName")
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                b.Property<string>("CustomerPhone")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // The per-bill InterState flag, separate from the customer's own InterState.
                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<decimal>("OtherChargesAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("OtherChargesLabel")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // The payment mode as an INTEGER code, with PaymentReference as optional text of
                // up to 60 characters.
                b.Property<int>("PaymentMode")
                    .HasColumnType("INTEGER");

                b.Property<string>("PaymentReference")
                    .HasMaxLength(60)
                    .HasColumnType("TEXT");

                // RecoveredFromSalary and SalaryRunNumber are plain columns with no relationship
                // to any table in this model.
                b.Property<decimal>("RecoveredFromSalary")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // RoundOff has no CHECK constraint, so it and every other amount here may be
                // negative.
                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("SalaryRunNumber")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<int?>("SalesOrderId")
                    .HasColumnType("INTEGER");

                b.Property<int?>("SalesOrderId1")
                    .HasColumnType("INTEGER");

                b.Property<string>("SalesPerson")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                // SalesPersonEmployeeId and StaffEmployeeId are nullable ints with no foreign key
                // in this model, so the database does not check them against any table.
                b.Property<int?>("SalesPersonEmployeeId")
                    .HasColumnType("INTEGER");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int?>("StaffEmployeeId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // TaxInclusive is a stored flag. The stored amounts on the header and lines are
                // taken as given, whichever way it is set.
                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Indexes for the shift, customer and location columns, so per-shift, per-customer
                // and per-location bill queries are indexed.
                b.HasIndex("CounterShiftId");

                b.HasIndex("CustomerId");

                b.HasIndex("LocationId");

                b.HasIndex("SalesOrderId1");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // Maps to the SaleBills table.
                b.ToTable("SaleBills");
            });

        // Sale bill lines. Each line belongs to one SaleBill and one Product, both required, and
        // carries rate, quantity, discount, tax figures, and an optional batch, bin and expiry
        // date.
        modelBuilder.Entity("PointOfSale.Models.SaleBillLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // DiscountPercent and GstPercent on lines use decimal(5,2), so a line holds
                // percentages such as 18.00 or 7.50.
                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                // Quantities have three decimal places (decimal(18,3)), for example 2.125, one
                // more than the money columns. The explicit column type overrides the 18,2
                // precision facet, and the same holds on every line table and on StockMovements.
                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SaleBillId")
                    .HasColumnType("INTEGER");

                // SortOrder is a plain integer with no index or uniqueness, so two lines of one
                // bill may share a value. Any ordering by it must be applied in the query.
                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Lines have their own generated key; nothing keys them by bill and position.
                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("SaleBillId");

                b.ToTable("SaleBillLines");
            });

        // Sales orders. Each header has a required customer and location, the customer's purchase
        // order number and date, pick-list fields, a required date, and the same tax and total
        // columns as bills.
        modelBuilder.Entity("PointOfSale.Models.SalesOrder", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                // Required customer link. Deleting the customer deletes their orders, and through
                // SalesOrderLines' cascade, the order lines too.
                b.Property<int>("CustomerId")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("CustomerPoDate")
                    .HasColumnType("TEXT");

                b.Property<string>("CustomerPoNo")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // PickListDate, PickNumber, PickedBy and PickedOn are all nullable, so an order
                // can be saved before any of them is known.
                b.Property<DateTime?>("PickListDate")
                    .HasColumnType("TEXT");

                b.Property<string>("PickNumber")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("PickedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("PickedOn")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("RequiredDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // SaleBillId and SaleBillNumber are plain nullable columns; no relationship is
                // declared on them in this model.
                b.Property<int?>("SaleBillId")
                    .HasColumnType("INTEGER");

                b.Property<string>("SaleBillNumber")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("SalesPerson")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<int?>("SalesPersonEmployeeId")
                    .HasColumnType("INTEGER");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Order Status as an integer code, with no constraint on its values.
                b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("CustomerId");

                b.HasIndex("LocationId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                b.ToTable("SalesOrders");
            });

        // Sales order lines. They have the same column set as bill lines and belong to one
        // SalesOrder and one Product.
        modelBuilder.Entity("PointOfSale.Models.SalesOrderLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // A required foreign key to the parent order, indexed below. Deleting the order
                // deletes these lines.
                b.Property<int>("SalesOrderId")
                    .HasColumnType("INTEGER");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("SalesOrderId");

                b.ToTable("SalesOrderLines");
            });

        // Sales returns. Each return has optional links to the returned bill, a shift and a
        // customer, a required location, a free-text Reason of up to 200 characters and an integer
        // RefundMode.
        modelBuilder.Entity("PointOfSale.Models.SalesReturn", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int?>("CounterShiftId")
                    .HasColumnType("INTEGER");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<int?>("CustomerId")
                    .HasColumnType("INTEGER");

                b.Property<string>("CustomerName")
                    .HasMaxLength(150)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // A free-text Reason, unlike StockAdjustment, where Reason is an INTEGER code.
                b.Property<string>("Reason")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // RefundMode is an integer code, stored like PaymentMode on bills.
                b.Property<int>("RefundMode")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Optional bill link, indexed below. The schema allows a return with no source
                // bill.
                b.Property<int?>("SaleBillId")
                    .HasColumnType("INTEGER");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("CounterShiftId");

                b.HasIndex("CustomerId");

                b.HasIndex("LocationId");

                b.HasIndex("SaleBillId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                b.ToTable("SalesReturns");
            });

        // Sales return lines. They have the line-table column set and belong to one SalesReturn
        // and one Product.
        modelBuilder.Entity("PointOfSale.Models.SalesReturnLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SalesReturnId")
                    .HasColumnType("INTEGER");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("SalesReturnId");

                b.ToTable("SalesReturnLines");
            });

        // Stock adjustments. Each has a required location, an integer Reason, and the same tax and
        // total columns as the other documents, with lines in StockAdjustmentLines.
        modelBuilder.Entity("PointOfSale.Models.StockAdjustment", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // An INTEGER Reason code. Changing the numbering of the values it stands for would
                // change the meaning of existing rows.
                b.Property<int>("Reason")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("LocationId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                b.ToTable("StockAdjustments");
            });

        // Stock adjustment lines. They have the line-table column set, keyed to one
        // StockAdjustment and one Product.
        modelBuilder.Entity("PointOfSale.Models.StockAdjustmentLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<int>("StockAdjustmentId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("StockAdjustmentId");

                b.ToTable("StockAdjustmentLines");
            });

        // Stock inwards. Each inward belongs to a required supplier and location, keeps the
        // supplier's own bill number and date as optional fields, and has tax and total columns,
        // with lines in StockInwardLines.
        modelBuilder.Entity("PointOfSale.Models.StockInward", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // SupplierBillDate and SupplierBillNo are optional and not indexed. Nothing stops
                // two inwards from recording the same supplier bill.
                b.Property<DateTime?>("SupplierBillDate")
                    .HasColumnType("TEXT");

                b.Property<string>("SupplierBillNo")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                // Required supplier link. Deleting the supplier deletes its inwards.
                b.Property<int>("SupplierId")
                    .HasColumnType("INTEGER");

                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("LocationId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // A non-unique index on SupplierId, used by per-supplier inward lookups.
                b.HasIndex("SupplierId");

                b.ToTable("StockInwards");
            });

        // Stock inward lines. They have the line-table column set, keyed to one StockInward and
        // one Product.
        modelBuilder.Entity("PointOfSale.Models.StockInwardLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<int>("StockInwardId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("StockInwardId");

                b.ToTable("StockInwardLines");
            });

        // Stock locations. Each location has an optional BranchId, a required Code and Name, and
        // the IsActive, IsCommonYard and IsDefault flags. Counters, bills, orders, returns,
        // adjustments, inwards, movements and transfers all reference this table.
        modelBuilder.Entity("PointOfSale.Models.StockLocation", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Address")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // Nullable, so a location may exist without a branch. Deleting a branch does not
                // delete its locations.
                b.Property<int?>("BranchId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsCommonYard")
                    .HasColumnType("INTEGER");

                // No index or constraint covers IsDefault, so the schema allows any number of
                // locations to be marked default, including none.
                b.Property<bool>("IsDefault")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("BranchId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                b.ToTable("StockLocations");
            });

        // Stock movements. Each row records a Quantity of a product at a location with a Kind
        // code, a Date, an optional party name and a unit value. The source document is named by
        // SourceId and SourceNumber without a foreign key.
        modelBuilder.Entity("PointOfSale.Models.StockMovement", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("Date")
                    .HasColumnType("TEXT");

                // Kind is an INTEGER code with no constraint on its values.
                b.Property<int>("Kind")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Party")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                // SourceId is not a foreign key, so deleting a source document leaves its movement
                // rows in place. Only deleting the location or the product removes them.
                b.Property<int>("SourceId")
                    .HasColumnType("INTEGER");

                b.Property<string>("SourceNumber")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("UnitValue")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("LocationId");

                b.HasIndex("ProductId");

                b.ToTable("StockMovements");
            });

        // Stock transfers between two required locations, LocationId and ToLocationId. A Taxable
        // flag sits beside the tax amount columns, and VehicleNo is optional text of up to 60
        // characters.
        modelBuilder.Entity("PointOfSale.Models.StockTransfer", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                // Taxable is stored next to TaxInclusive and InterState as a separate flag. The
                // schema does not tie it to the tax amounts.
                b.Property<bool>("Taxable")
                    .HasColumnType("INTEGER");

                // The destination location. Its relationship is configured with Restrict, unlike
                // LocationId.
                b.Property<int>("ToLocationId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("VehicleNo")
                    .HasMaxLength(60)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("LocationId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                // An index on ToLocationId, so finding transfers into a location is indexed, and
                // so is the Restrict check when a location is deleted.
                b.HasIndex("ToLocationId");

                b.ToTable("StockTransfers");
            });

        // Stock transfer lines. They have the line-table column set and belong to one
        // StockTransfer and one Product.
        modelBuilder.Entity("PointOfSale.Models.StockTransferLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<int>("StockTransferId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("StockTransferId");

                b.ToTable("StockTransferLines");
            });

        // Supplier returns. Each has a required supplier and location, an optional link to the
        // stock inward being returned, a free-text Reason, and tax and total columns.
        modelBuilder.Entity("PointOfSale.Models.SupplierReturn", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("CgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("CreatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<DateTime>("DocumentDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("IgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<bool>("InterState")
                    .HasColumnType("INTEGER");

                b.Property<int>("LocationId")
                    .HasColumnType("INTEGER");

                b.Property<string>("Notes")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // Free text of up to 200 characters, optional.
                b.Property<string>("Reason")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("RoundOff")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<decimal>("SgstAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                // Nullable link to a stock inward, indexed below. Deleting that inward leaves the
                // return in place.
                b.Property<int?>("StockInwardId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("SubTotal")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SupplierId")
                    .HasColumnType("INTEGER");

                b.Property<bool>("TaxInclusive")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TotalAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("UpdatedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("LocationId");

                b.HasIndex("SerialNumber")
                    .IsUnique();

                b.HasIndex("StockInwardId");

                b.HasIndex("SupplierId");

                b.ToTable("SupplierReturns");
            });

        // Supplier return lines. They have the line-table column set, keyed to one SupplierReturn
        // and one Product.
        modelBuilder.Entity("PointOfSale.Models.SupplierReturnLine", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Amount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<string>("BatchNo")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("BinId")
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<DateTime?>("ExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<decimal>("GstPercent")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(5,2)");

                b.Property<int>("ProductId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Quantity")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,3)");

                b.Property<decimal>("Rate")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.Property<int>("SupplierReturnId")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("TaxAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.Property<decimal>("TaxableAmount")
                    .HasPrecision(18, 2)
                    .HasColumnType("decimal(18,2)");

                b.HasKey("Id");

                b.HasIndex("ProductId");

                b.HasIndex("SupplierReturnId");

                b.ToTable("SupplierReturnLines");
            });

        // The relationship pass starts here. Each Entity call reopens a type declared above and
        // adds its foreign keys, because calling Entity with an existing name configures the same
        // type rather than making another.
        modelBuilder.Entity("PointOfSale.Models.CounterShift", b =>
            {
                // A required relationship to PosCounter through CounterId, with cascade delete, so
                // the database deletes every shift of a counter that is deleted. WithMany() with
                // no name means PosCounter has no collection of shifts.
                b.HasOne("PointOfSale.Models.PosCounter", "Counter")
                    .WithMany()
                    .HasForeignKey("CounterId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Registers Counter as the navigation property on CounterShift for the
                // relationship above, so including it loads the counter row.
                b.Navigation("Counter");
            });

        modelBuilder.Entity("PointOfSale.Models.PosCollection", b =>
            {
                // HasOne with a null navigation: neither PosCollection nor CounterShift has a
                // property for this link, only the CounterShiftId column. No OnDelete is given, so
                // EF's default for optional relationships applies: the database does not cascade,
                // and EF sets CounterShiftId to null on tracked collections when their shift is
                // deleted.
                b.HasOne("PointOfSale.Models.CounterShift", null)
                    .WithMany()
                    .HasForeignKey("CounterShiftId");

                // Cascade: deleting a customer deletes their collections along with the customer.
                b.HasOne("PointOfSale.Models.PosCustomer", "Customer")
                    .WithMany()
                    .HasForeignKey("CustomerId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // An optional bill link with the default behavior for optional relationships, so
                // deleting a bill does not delete collections tied to it.
                b.HasOne("PointOfSale.Models.SaleBill", "SaleBill")
                    .WithMany()
                    .HasForeignKey("SaleBillId");

                // Customer and SaleBill are navigations on PosCollection; the shift link above has
                // none.
                b.Navigation("Customer");

                b.Navigation("SaleBill");
            });

        modelBuilder.Entity("PointOfSale.Models.PosCounter", b =>
            {
                // Cascade from location to counter. Chain: deleting a StockLocation deletes its
                // counters, and through the cascade on CounterId, those counters' shifts as well.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Location");
            });

        modelBuilder.Entity("PointOfSale.Models.PosSupplierPayment", b =>
            {
                // Cascade from supplier to supplier payments.
                b.HasOne("PointOfSale.Models.PosSupplier", "Supplier")
                    .WithMany()
                    .HasForeignKey("SupplierId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Supplier");
            });

        modelBuilder.Entity("PointOfSale.Models.Product", b =>
            {
                // Optional brand link with no cascade, so deleting a brand leaves its products in
                // place. EF nulls BrandId on tracked products.
                b.HasOne("PointOfSale.Models.Brand", "Brand")
                    .WithMany()
                    .HasForeignKey("BrandId");

                // Optional category link, the same as the brand link: products survive deletion of
                // their category.
                b.HasOne("PointOfSale.Models.ProductCategory", "Category")
                    .WithMany()
                    .HasForeignKey("CategoryId");

                // Brand and Category become navigation properties on Product for the two links
                // above.
                b.Navigation("Brand");

                b.Navigation("Category");
            });

        modelBuilder.Entity("PointOfSale.Models.SaleBill", b =>
            {
                // Shift link without navigations and without cascade, the same pattern as on
                // collections.
                b.HasOne("PointOfSale.Models.CounterShift", null)
                    .WithMany()
                    .HasForeignKey("CounterShiftId");

                // Optional customer link with no cascade, unlike collections and sales orders,
                // which cascade. Deleting a customer keeps their bills, and EF nulls CustomerId on
                // tracked bills.
                b.HasOne("PointOfSale.Models.PosCustomer", "Customer")
                    .WithMany()
                    .HasForeignKey("CustomerId");

                // Required location link with cascade. Deleting a location deletes its sale bills,
                // and through the bill lines' cascade, their lines.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("PointOfSale.Models.SalesOrder", "SalesOrder")
                    .WithMany()
                    .HasForeignKey("SalesOrderId1");

                b.Navigation("Customer");

                b.Navigation("Location");

                b.Navigation("SalesOrder");
            });

        modelBuilder.Entity("PointOfSale.Models.SaleBillLine", b =>
            {
                // Cascade from product. Deleting a product deletes every sale bill line that
                // references it, while the bill headers and their stored totals stay as they were.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // WithMany("Lines") means SaleBill exposes a collection named Lines (declared in
                // the last pass). The cascade removes a bill's lines when the bill is deleted, and
                // every document/line pair below repeats this pattern.
                b.HasOne("PointOfSale.Models.SaleBill", "SaleBill")
                    .WithMany("Lines")
                    .HasForeignKey("SaleBillId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Product and SaleBill are reference navigations on the line, the dependent side
                // of the two relationships above.
                b.Navigation("Product");

                b.Navigation("SaleBill");
            });

        modelBuilder.Entity("PointOfSale.Models.SalesOrder", b =>
            {
                // Required customer with cascade: deleting a customer deletes their sales orders.
                b.HasOne("PointOfSale.Models.PosCustomer", "Customer")
                    .WithMany()
                    .HasForeignKey("CustomerId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Required location with cascade: deleting a location deletes its sales orders.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Customer");

                b.Navigation("Location");
            });

        modelBuilder.Entity("PointOfSale.Models.SalesOrderLine", b =>
            {
                // Deleting a product deletes the sales order lines that use it, while the order
                // headers stay.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The order/line link. Lines go with their order, and the Lines collection is
                // declared in the last pass.
                b.HasOne("PointOfSale.Models.SalesOrder", "SalesOrder")
                    .WithMany("Lines")
                    .HasForeignKey("SalesOrderId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Product");

                b.Navigation("SalesOrder");
            });

        modelBuilder.Entity("PointOfSale.Models.SalesReturn", b =>
            {
                // Shift link without navigations, the same as on bills and collections. Deleting a
                // shift keeps its returns.
                b.HasOne("PointOfSale.Models.CounterShift", null)
                    .WithMany()
                    .HasForeignKey("CounterShiftId");

                // Optional customer with no cascade, so deleting a customer keeps their sales
                // returns.
                b.HasOne("PointOfSale.Models.PosCustomer", "Customer")
                    .WithMany()
                    .HasForeignKey("CustomerId");

                // Required location with cascade: the location's returns are deleted along with
                // it.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Optional bill link with no cascade. Deleting a bill leaves its returns in place,
                // and EF nulls SaleBillId on tracked returns.
                b.HasOne("PointOfSale.Models.SaleBill", "SaleBill")
                    .WithMany()
                    .HasForeignKey("SaleBillId");

                b.Navigation("Customer");

                b.Navigation("Location");

                b.Navigation("SaleBill");
            });

        modelBuilder.Entity("PointOfSale.Models.SalesReturnLine", b =>
            {
                // Deleting a product removes the sales return lines that use it.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Return lines are removed when their return is deleted.
                b.HasOne("PointOfSale.Models.SalesReturn", "SalesReturn")
                    .WithMany("Lines")
                    .HasForeignKey("SalesReturnId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Product");

                b.Navigation("SalesReturn");
            });

        modelBuilder.Entity("PointOfSale.Models.StockAdjustment", b =>
            {
                // Required location with cascade: adjustments at a deleted location are deleted.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Location");
            });

        modelBuilder.Entity("PointOfSale.Models.StockAdjustmentLine", b =>
            {
                // Deleting a product removes the stock adjustment lines that use it.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Adjustment lines go with their adjustment.
                b.HasOne("PointOfSale.Models.StockAdjustment", "StockAdjustment")
                    .WithMany("Lines")
                    .HasForeignKey("StockAdjustmentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Product");

                b.Navigation("StockAdjustment");
            });

        modelBuilder.Entity("PointOfSale.Models.StockInward", b =>
            {
                // Two cascade paths reach a stock inward, one from its location here and one from
                // its supplier below. Deleting either parent removes the inward and, through the
                // line cascade, its lines.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The supplier-side cascade for stock inwards.
                b.HasOne("PointOfSale.Models.PosSupplier", "Supplier")
                    .WithMany()
                    .HasForeignKey("SupplierId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Location");

                b.Navigation("Supplier");
            });

        modelBuilder.Entity("PointOfSale.Models.StockInwardLine", b =>
            {
                // Deleting a product removes the inward lines that use it.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Inward lines go with their inward.
                b.HasOne("PointOfSale.Models.StockInward", "StockInward")
                    .WithMany("Lines")
                    .HasForeignKey("StockInwardId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Product");

                b.Navigation("StockInward");
            });

        modelBuilder.Entity("PointOfSale.Models.StockLocation", b =>
            {
                // Optional branch link with no cascade. Deleting a branch keeps its locations, and
                // so their counters, shifts and documents, and EF nulls BranchId on tracked
                // locations.
                b.HasOne("PointOfSale.Models.PosBranch", "Branch")
                    .WithMany()
                    .HasForeignKey("BranchId");

                b.Navigation("Branch");
            });

        modelBuilder.Entity("PointOfSale.Models.StockMovement", b =>
            {
                // Cascade from location: its movement rows are deleted along with it.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Cascade from product: deleting a product removes all of its movement rows.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Location");

                b.Navigation("Product");
            });

        modelBuilder.Entity("PointOfSale.Models.StockTransfer", b =>
            {
                // The source location cascades. Deleting the location a transfer came from deletes
                // the transfer and its lines.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Restrict, unlike LocationId: a location that is the destination of any transfer
                // cannot be deleted while those transfers exist. Example: for a transfer from A to
                // B, deleting A removes the transfer and its lines, while deleting B is refused
                // until that transfer is gone.
                b.HasOne("PointOfSale.Models.StockLocation", "ToLocation")
                    .WithMany()
                    .HasForeignKey("ToLocationId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("Location");

                b.Navigation("ToLocation");
            });

        modelBuilder.Entity("PointOfSale.Models.StockTransferLine", b =>
            {
                // Deleting a product removes the transfer lines that use it.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Transfer lines go with their transfer.
                b.HasOne("PointOfSale.Models.StockTransfer", "StockTransfer")
                    .WithMany("Lines")
                    .HasForeignKey("StockTransferId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Product");

                b.Navigation("StockTransfer");
            });

        modelBuilder.Entity("PointOfSale.Models.SupplierReturn", b =>
            {
                // Required location with cascade: supplier returns at a deleted location are
                // deleted.
                b.HasOne("PointOfSale.Models.StockLocation", "Location")
                    .WithMany()
                    .HasForeignKey("LocationId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Optional link to a stock inward with no cascade. Deleting the inward keeps its
                // supplier returns, and EF nulls StockInwardId on tracked ones.
                b.HasOne("PointOfSale.Models.StockInward", "StockInward")
                    .WithMany()
                    .HasForeignKey("StockInwardId");

                // Required supplier with cascade: deleting a supplier removes its returns, as well
                // as its payments and inwards.
                b.HasOne("PointOfSale.Models.PosSupplier", "Supplier")
                    .WithMany()
                    .HasForeignKey("SupplierId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Location");

                b.Navigation("StockInward");

                b.Navigation("Supplier");
            });

        modelBuilder.Entity("PointOfSale.Models.SupplierReturnLine", b =>
            {
                // Deleting a product removes the supplier return lines that use it.
                b.HasOne("PointOfSale.Models.Product", "Product")
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Supplier return lines go with their return.
                b.HasOne("PointOfSale.Models.SupplierReturn", "SupplierReturn")
                    .WithMany("Lines")
                    .HasForeignKey("SupplierReturnId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Product");

                b.Navigation("SupplierReturn");
            });

        // The third pass declares Lines as a collection navigation on SaleBill, the inverse of
        // WithMany("Lines") on SaleBillLine. EF fills it with the bill's lines when they are
        // included or tracked.
        modelBuilder.Entity("PointOfSale.Models.SaleBill", b =>
            {
                b.Navigation("Lines");
            });

        // The inverse collection for SalesOrderLine's SalesOrder navigation.
        modelBuilder.Entity("PointOfSale.Models.SalesOrder", b =>
            {
                b.Navigation("Lines");
            });

        // The Lines collection on SalesReturn, paired with SalesReturnLine.SalesReturn.
        modelBuilder.Entity("PointOfSale.Models.SalesReturn", b =>
            {
                b.Navigation("Lines");
            });

        // The Lines collection on StockAdjustment, paired with
        // StockAdjustmentLine.StockAdjustment.
        modelBuilder.Entity("PointOfSale.Models.StockAdjustment", b =>
            {
                b.Navigation("Lines");
            });

        // The Lines collection on StockInward, paired with StockInwardLine.StockInward.
        modelBuilder.Entity("PointOfSale.Models.StockInward", b =>
            {
                b.Navigation("Lines");
            });

        // The Lines collection on StockTransfer, paired with StockTransferLine.StockTransfer.
        modelBuilder.Entity("PointOfSale.Models.StockTransfer", b =>
            {
                b.Navigation("Lines");
            });

        // The Lines collection on SupplierReturn, the last of the seven document/line pairs.
        modelBuilder.Entity("PointOfSale.Models.SupplierReturn", b =>
            {
                b.Navigation("Lines");
            });
#pragma warning restore 612, 618
    }
}
