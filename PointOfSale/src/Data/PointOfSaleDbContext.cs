using Best.Core.Data;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Models;

namespace PointOfSale.Data;

/// <summary>
/// The Point of Sale database: the masters, the documents with their lines, the stock ledger,
/// the money received and paid, the counters and their shifts, the settings row and the
/// postings made to the books.
/// </summary>
public class PointOfSaleDbContext : DbContext, IEntryDbContext
{
    public PointOfSaleDbContext(DbContextOptions<PointOfSaleDbContext> options)
        : base(options)
    {
    }

    // Masters.
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<StockLocation> StockLocations => Set<StockLocation>();
    public DbSet<PosBranch> Branches => Set<PosBranch>();
    public DbSet<PosCustomer> Customers => Set<PosCustomer>();
    public DbSet<PosSupplier> Suppliers => Set<PosSupplier>();
    public DbSet<PosCounter> Counters => Set<PosCounter>();

    // Documents.
    public DbSet<SaleBill> SaleBills => Set<SaleBill>();
    public DbSet<SaleBillLine> SaleBillLines => Set<SaleBillLine>();
    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderLine> SalesOrderLines => Set<SalesOrderLine>();
    public DbSet<SalesReturn> SalesReturns => Set<SalesReturn>();
    public DbSet<SalesReturnLine> SalesReturnLines => Set<SalesReturnLine>();
    public DbSet<StockInward> StockInwards => Set<StockInward>();
    public DbSet<StockInwardLine> StockInwardLines => Set<StockInwardLine>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StockTransferLine> StockTransferLines => Set<StockTransferLine>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockAdjustmentLine> StockAdjustmentLines => Set<StockAdjustmentLine>();
    public DbSet<SupplierReturn> SupplierReturns => Set<SupplierReturn>();
    public DbSet<SupplierReturnLine> SupplierReturnLines => Set<SupplierReturnLine>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();

    // Money, counters and the books.
    public DbSet<PosCollection> Collections => Set<PosCollection>();
    public DbSet<PosSupplierPayment> SupplierPayments => Set<PosSupplierPayment>();
    public DbSet<CounterShift> CounterShifts => Set<CounterShift>();
    public DbSet<PosSettings> Settings => Set<PosSettings>();
    public DbSet<PosPosting> Postings => Set<PosPosting>();

    public DbSet<NumberSequence> NumberSequences => Set<NumberSequence>();
    public DbSet<FormDraft> FormDrafts => Set<FormDraft>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // Money is kept to the paisa; quantities and percentages set their own scale on the model.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.ApplyModuleSchema(this);

        modelBuilder.HasUniqueSerial<Brand>();
        modelBuilder.HasUniqueSerial<ProductCategory>();
        modelBuilder.HasUniqueSerial<Product>();
        modelBuilder.HasUniqueSerial<StockLocation>();
        modelBuilder.HasUniqueSerial<PosBranch>();
        modelBuilder.HasUniqueSerial<PosCustomer>();
        modelBuilder.HasUniqueSerial<PosSupplier>();
        modelBuilder.HasUniqueSerial<PosCounter>();
        modelBuilder.HasUniqueSerial<SaleBill>();
        modelBuilder.HasUniqueSerial<SalesOrder>();
        modelBuilder.HasUniqueSerial<SalesReturn>();
        modelBuilder.HasUniqueSerial<StockInward>();
        modelBuilder.HasUniqueSerial<StockTransfer>();
        modelBuilder.HasUniqueSerial<StockAdjustment>();
        modelBuilder.HasUniqueSerial<SupplierReturn>();
        modelBuilder.HasUniqueSerial<PosCollection>();
        modelBuilder.HasUniqueSerial<PosSupplierPayment>();
        modelBuilder.HasUniqueSerial<CounterShift>();

        // A transfer leaves one location for another; only one of the two may cascade.
        modelBuilder.Entity<StockTransfer>().HasOne(t => t.ToLocation).WithMany().HasForeignKey(t => t.ToLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // The bills, refunds and collections rung on a counter shift.
        modelBuilder.Entity<SaleBill>().HasOne<CounterShift>().WithMany().HasForeignKey(b => b.CounterShiftId);
        modelBuilder.Entity<SalesReturn>().HasOne<CounterShift>().WithMany().HasForeignKey(r => r.CounterShiftId);
        modelBuilder.Entity<PosCollection>().HasOne<CounterShift>().WithMany().HasForeignKey(c => c.CounterShiftId);

        // The one settings row is always Id 1, written by the code, never by the database.
        modelBuilder.Entity<PosSettings>().Property(s => s.Id).ValueGeneratedNever();

        modelBuilder.ConfigureEntryTables(PointOfSaleSerials.AllKeys);
    }
}
