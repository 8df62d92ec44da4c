/*
 * Maps the contracting entities to an EF Core model and adds a pre-check and a post-save step to
 * every save. Each save first passes the Day-End lock check, then notes whether any
 * receivable-related entity is pending, then writes, and only after a successful write clears the
 * ongoing-projects cache. The model comes from the module schema plus explicit rules in
 * OnModelCreating. Those rules cover delete behaviour, unique serial numbers, lookup indexes and
 * rate precision, and every ContractingSerials key is seeded as a NumberSequence row starting at
 * 1.
 */
using Best.Core.Data;
using Best.Core.Entry;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

public class ContractingDbContext : DbContext, IEntryDbContext
{
    public ContractingDbContext(DbContextOptions<ContractingDbContext> options) : base(options) { }

    /// <summary>
    /// Each property returns Set&lt;T&gt;() for its entity type, so there is no setter and no
    /// backing field to assign.
    /// </summary>
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Proposal> Proposals => Set<Proposal>();
    public DbSet<ProposalLine> ProposalLines => Set<ProposalLine>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ProjectExpense> ProjectExpenses => Set<ProjectExpense>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseBill> PurchaseBills => Set<PurchaseBill>();
    public DbSet<PurchaseBillTaxLine> PurchaseBillTaxLines => Set<PurchaseBillTaxLine>();
    public DbSet<AdministrativeExpense> AdministrativeExpenses => Set<AdministrativeExpense>();
    public DbSet<AdvertisementExpense> AdvertisementExpenses => Set<AdvertisementExpense>();
    public DbSet<ProjectStage> ProjectStages => Set<ProjectStage>();
    public DbSet<ProjectStageHistory> ProjectStageHistory => Set<ProjectStageHistory>();
    public DbSet<StageTemplate> StageTemplates => Set<StageTemplate>();
    public DbSet<StageTemplateLine> StageTemplateLines => Set<StageTemplateLine>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<NumberSequence> NumberSequences => Set<NumberSequence>();
    public DbSet<ApiCreation> ApiCreations => Set<ApiCreation>();
    public DbSet<FormDraft> FormDrafts => Set<FormDraft>();
    public DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();
    public DbSet<DayEnd> DayEnds => Set<DayEnd>();
    public DbSet<DayEndPosting> DayEndPostings => Set<DayEndPosting>();
    public DbSet<DayEndSettings> DayEndSettings => Set<DayEndSettings>();

    // Day-End Lock: every save (sync or async) passes the guard first.
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The parameterless SaveChanges() routes here with acceptAllChangesOnSuccess true. If the
        // check throws, nothing is written and the cache is left alone.
        DayEndLock.Check(this);
        // This must be sampled before the base save, because accepting changes turns Added and
        // Modified entries into Unchanged and detaches Deleted ones, so a check afterwards would
        // find nothing.
        bool touchesReceivables = TouchesReceivables();
        int result = base.SaveChanges(acceptAllChangesOnSuccess);
        // This runs only when the base save returns; a failed write leaves the cache untouched.
        if (touchesReceivables) OngoingProjects.Invalidate();
        return result;
    }

    /// <summary>
    /// Async twin of SaveChanges with the same order of steps. The cancellation token reaches both
    /// the lock check and the database write.
    /// </summary>
    public override async Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        await DayEndLock.CheckAsync(this, cancellationToken);
        bool touchesReceivables = TouchesReceivables();
        int result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        if (touchesReceivables) OngoingProjects.Invalidate();
        return result;
    }

    // A save that adds, modifies or deletes a Project/Invoice/Receipt/
    // ProjectExpense/PurchaseBill/AdministrativeExpense/AdvertisementExpense/
    // Proposal invalidates the ongoing-projects cache.
    private bool TouchesReceivables() =>
        ChangeTracker.Entries().Any(e =>
            e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted &&
            e.Entity is Invoice or Receipt or Project or ProjectExpense or PurchaseBill
                        or AdministrativeExpense or AdvertisementExpense or Proposal);

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // Every decimal defaults to 18 total digits with 2 after the point; the rate and percent
        // columns below override this to (5,2), which holds at most 999.99, so 18% is stored as
        // 18.00.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The calls below refine or add to whatever the module schema set up, so a rule here takes
        // effect after the schema is applied.
        base.OnModelCreating(modelBuilder);

        // Apply the module schema before the relationship configurations and
        // seed data below.
        modelBuilder.ApplyModuleSchema(this);

        // Invoice.Customer — no corresponding collection on Customer, so configure by hand.
        // Restrict: deleting a Customer that has Invoices will fail at the database level.
        modelBuilder.Entity<Invoice>()
            .HasOne(i => i.Customer)
            .WithMany()
            .HasForeignKey(i => i.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);

        // PurchaseBill.Supplier — Restrict to protect billing/accounting integrity
        modelBuilder.Entity<PurchaseBill>()
            .HasOne(b => b.Supplier)
            .WithMany(s => s.PurchaseBills)
            .HasForeignKey(b => b.SupplierId)
            .OnDelete(DeleteBehavior.Restrict);

        // Unique constraints on SerialNumber
        modelBuilder.Entity<Supplier>().HasIndex(s => s.SerialNumber).IsUnique();
        // With a unique index, inserting a second Customer with an existing SerialNumber fails at
        // the database. The number sequences are meant to keep values distinct.
        modelBuilder.Entity<Customer>().HasIndex(c => c.SerialNumber).IsUnique();
        modelBuilder.Entity<Project>().HasIndex(p => p.SerialNumber).IsUnique();
        modelBuilder.Entity<Proposal>().HasIndex(p => p.SerialNumber).IsUnique();
        modelBuilder.Entity<Invoice>().HasIndex(i => i.SerialNumber).IsUnique();
        modelBuilder.Entity<Receipt>().HasIndex(r => r.SerialNumber).IsUnique();
        modelBuilder.Entity<ProjectExpense>().HasIndex(e => e.SerialNumber).IsUnique();
        // The eight unique serial indexes line up with the eight voucher kinds seeded at the end.
        modelBuilder.Entity<PurchaseBill>().HasIndex(b => b.SerialNumber).IsUnique();

        // Deleting a PurchaseBill removes its tax lines in the same delete.
        modelBuilder.Entity<PurchaseBillTaxLine>()
            .HasOne(l => l.Bill)
            .WithMany(b => b.TaxLines)
            .HasForeignKey(l => l.PurchaseBillId)
            .OnDelete(DeleteBehavior.Cascade);
        // This index is not unique, so the database does not stop two tax lines on one bill from
        // sharing a Sequence.
        modelBuilder.Entity<PurchaseBillTaxLine>()
            .HasIndex(l => new { l.PurchaseBillId, l.Sequence });
        // GST percent gets (5,2) instead of the (18,2) default.
        modelBuilder.Entity<InvoiceLine>().Property(l => l.GstPercent).HasPrecision(5, 2);
        // The CGST, SGST and IGST rates all use the same (5,2) precision.
        modelBuilder.Entity<PurchaseBillTaxLine>().Property(l => l.CgstRate).HasPrecision(5, 2);
        modelBuilder.Entity<PurchaseBillTaxLine>().Property(l => l.SgstRate).HasPrecision(5, 2);
        modelBuilder.Entity<PurchaseBillTaxLine>().Property(l => l.IgstRate).HasPrecision(5, 2);
        // Receipt has no inverse collection on Customer, hence WithMany(); Restrict blocks
        // deleting a Customer that still has receipts.
        modelBuilder.Entity<Receipt>()
            .HasOne(r => r.Customer)
            .WithMany()
            .HasForeignKey(r => r.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);
        // A Proposal that has receipts cannot be deleted.
        modelBuilder.Entity<Receipt>()
            .HasOne(r => r.Proposal)
            .WithMany()
            .HasForeignKey(r => r.ProposalId)
            .OnDelete(DeleteBehavior.Restrict);
        // The four Restrict links from ProjectExpense keep its customer, proposal, supplier and
        // purchase bill from being deleted while any expense points at them.
        modelBuilder.Entity<ProjectExpense>()
            .HasOne(e => e.Customer)
            .WithMany()
            .HasForeignKey(e => e.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<ProjectExpense>()
            .HasOne(e => e.Proposal)
            .WithMany()
            .HasForeignKey(e => e.ProposalId)
            .OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<ProjectExpense>()
            .HasOne(e => e.Supplier)
            .WithMany()
            .HasForeignKey(e => e.SupplierId)
            .OnDelete(DeleteBehavior.Restrict);
        // A PurchaseBill referenced by an expense cannot be deleted, even though its own tax lines
        // cascade.
        modelBuilder.Entity<ProjectExpense>()
            .HasOne(e => e.PurchaseBill)
            .WithMany()
            .HasForeignKey(e => e.PurchaseBillId)
            .OnDelete(DeleteBehavior.Restrict);

        // Project milestone stages
        modelBuilder.Entity<ProjectStage>()
            .HasOne(s => s.Project)
            .WithMany(p => p.Stages)
            .HasForeignKey(s => s.ProjectId)
            .OnDelete(DeleteBehavior.Cascade);
        // Not unique, so stage order within a project is not enforced by the database.
        modelBuilder.Entity<ProjectStage>()
            .HasIndex(s => new { s.ProjectId, s.Sequence });

        // Stage move history.
        modelBuilder.Entity<ProjectStageHistory>()
            .HasOne(h => h.Stage)
            .WithMany(s => s.History)
            .HasForeignKey(h => h.StageId)
            .OnDelete(DeleteBehavior.Cascade);
        // Suits queries that filter history by stage and sort by ChangedUtc.
        modelBuilder.Entity<ProjectStageHistory>()
            .HasIndex(h => new { h.StageId, h.ChangedUtc });

        // Custom stage templates.
        modelBuilder.Entity<StageTemplate>()
            .HasIndex(t => t.Name).IsUnique();
        // Deleting a template removes its lines; the unique Name index above rejects two templates
        // with the same name.
        modelBuilder.Entity<StageTemplateLine>()
            .HasOne(l => l.Template)
            .WithMany(t => t.Lines)
            .HasForeignKey(l => l.StageTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<StageTemplateLine>()
            .HasIndex(l => new { l.StageTemplateId, l.Sequence });
        // Percent per template line uses (5,2), so values up to 999.99 fit.
        modelBuilder.Entity<StageTemplateLine>().Property(l => l.Percent).HasPrecision(5, 2);

        // Optional milestone links — Restrict so a stage in use can't be deleted out from
        // under an expense/bill.
        modelBuilder.Entity<ProjectExpense>()
            .HasOne(e => e.Stage)
            .WithMany()
            .HasForeignKey(e => e.StageId)
            .OnDelete(DeleteBehavior.Restrict);
        // A stage linked from a purchase bill cannot be deleted, and stages cascade from their
        // Project. Deleting a Project whose stages are still referenced by a bill or expense
        // therefore fails.
        modelBuilder.Entity<PurchaseBill>()
            .HasOne(b => b.Stage)
            .WithMany()
            .HasForeignKey(b => b.StageId)
            .OnDelete(DeleteBehavior.Restrict);

        // Draft/autosave lookup by user + form.
        modelBuilder.Entity<FormDraft>()
            .HasIndex(d => new { d.UserName, d.FormKey });

        // Day-End — the business date is unique among rows with Status = 1.
        modelBuilder.Entity<DayEnd>()
            .HasIndex(d => d.Date)
            .IsUnique()
            .HasFilter("[Status] = 1");

        // Postings are removed together with their DayEnd.
        modelBuilder.Entity<DayEndPosting>()
            .HasOne(p => p.DayEnd)
            .WithMany(d => d.Postings)
            .HasForeignKey(p => p.DayEndId)
            .OnDelete(DeleteBehavior.Cascade);
        // This index is not unique, so the same source can appear in more than one posting row.
        modelBuilder.Entity<DayEndPosting>()
            .HasIndex(p => new { p.SourceKind, p.SourceId });

        // Settings row key is assigned by the application, not generated.
        modelBuilder.Entity<DayEndSettings>().Property(s => s.Id).ValueGeneratedNever();

        // Seed a NumberSequence row for every voucher kind.
        modelBuilder.Entity<NumberSequence>().HasData(
            ContractingSerials.AllKeys.Select(k => new NumberSequence { Key = k, NextValue = 1 }));
    }
}
