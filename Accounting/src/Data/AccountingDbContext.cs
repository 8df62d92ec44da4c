/*
 * Defines the accounting module's EF Core context. It maps the ledger entities with their indexes,
 * keys, delete rules and check constraints, and both save overrides run PrepareSave before the
 * base save. PrepareSave walks the tracked changes and refuses any edit that would alter a stored
 * voucher or its lines. It also fills the created and updated stamps on auditable entities and
 * queues one audit row for each create, real update or delete. The audit rows are added to this
 * same context, so they are written in the same save as the changes they describe.
 */
using Accounting.Models;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Accounting.Data;

/// <summary>
/// Accounting module's own DbContext - the tables live in the shared TaltaNex
/// database (Proposal Decision 1) but this context serves only the module.
/// </summary>
public class AccountingDbContext : DbContext, Best.Core.Entry.IEntryDbContext
{
    public AccountingDbContext(DbContextOptions<AccountingDbContext> options)
        : base(options) { }

    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<AccountHead> AccountHeads => Set<AccountHead>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<CostCentre> CostCentres => Set<CostCentre>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<VoucherLine> VoucherLines => Set<VoucherLine>();
    public DbSet<OpeningBalance> OpeningBalances => Set<OpeningBalance>();
    public DbSet<BudgetLine> BudgetLines => Set<BudgetLine>();
    /// <summary>
    /// Holds at most one row: the unconditional check constraint configured below only allows the
    /// key value 1.
    /// </summary>
    public DbSet<FiscalYearInfo> FiscalYear => Set<FiscalYearInfo>();
    public DbSet<AuditLogEntry> AuditLog => Set<AuditLogEntry>();
    public DbSet<Best.Core.Entry.NumberSequence> NumberSequences => Set<Best.Core.Entry.NumberSequence>();
    public DbSet<Best.Core.Entry.FormDraft> FormDrafts => Set<Best.Core.Entry.FormDraft>();

    /// <summary>
    /// Who is acting, for the audit log. When it is not set (or returns
    /// null) changes are logged without a user name.
    /// </summary>
    public Func<string?>? UserNameProvider { get; set; }

    // Fields reversals may still change on a posted voucher - status,
    // narration/reference, and the audit stamps. Amounts, voucher number
    // and date stay locked against direct UPDATEs.
    private static readonly HashSet<string> ReversalMayChange = new()
    {
        nameof(Voucher.Status), nameof(Voucher.Narration), nameof(Voucher.ReferenceNo),
        nameof(Voucher.UpdatedUtc), nameof(Voucher.UpdatedBy)
    };

    // Audit stamp fields; they never belong in the log themselves.
    private static readonly HashSet<string> NotAudited = new()
    {
        nameof(IAuditable.UpdatedUtc), nameof(IAuditable.UpdatedBy),
        nameof(IAuditable.CreatedUtc), nameof(IAuditable.CreatedBy)
    };

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // Every decimal column gets 18 digits in total, two of them after the point, so amounts
        // are stored to the cent.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Proposal Decision 1: Acc-prefixed tables in the shared TaltaNex DB.
        Best.Core.Data.ModuleSchema.ApplyModuleSchema(modelBuilder, this);

        // Read once and reused by the entity blocks below. The bracketed check constraints are
        // only added on SQL Server, so on other providers the save-time guards are the only checks
        // on amounts.
        var isSqlServer = Database.IsSqlServer();

        // Unique serial numbers per document type; the constraints are
        // defined by EntryModelBuilder.
        EntryModelBuilder.HasUniqueSerial<AccountGroup>(modelBuilder);
        EntryModelBuilder.HasUniqueSerial<AccountHead>(modelBuilder);
        EntryModelBuilder.HasUniqueSerial<BankAccount>(modelBuilder);
        EntryModelBuilder.HasUniqueSerial<CostCentre>(modelBuilder);
        EntryModelBuilder.HasUniqueSerial<OpeningBalance>(modelBuilder);
        EntryModelBuilder.HasUniqueSerial<Voucher>(modelBuilder);
        EntryModelBuilder.HasUniqueSerial<BudgetLine>(modelBuilder);

        modelBuilder.Entity<BudgetLine>(budget =>
        {
            // Composite index for budget lookups by account head, module and cost centre together.
            budget.HasIndex(b => new { b.AccountHeadId, b.Module, b.CostCentreId });
            budget.HasOne(b => b.AccountHead).WithMany().HasForeignKey(b => b.AccountHeadId)
                .OnDelete(DeleteBehavior.Restrict);
            budget.HasOne(b => b.CostCentre).WithMany().HasForeignKey(b => b.CostCentreId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AccountGroup>(group =>
        {
            group.HasIndex(g => g.Code).IsUnique();
            group.HasIndex(g => g.LegacyId);

            group.HasOne(g => g.Parent)
                .WithMany(g => g.Children)
                .HasForeignKey(g => g.ParentGroupId)
                .OnDelete(DeleteBehavior.Restrict); // Retain and move instead
        });

        modelBuilder.Entity<AccountHead>(head =>
        {
            head.HasIndex(h => h.Code).IsUnique();
            head.HasIndex(h => new { h.LegacyGroupNo, h.LegacySubNo });

            head.HasOne(h => h.Group)
                .WithMany(g => g.Heads)
                .HasForeignKey(h => h.AccountGroupId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CostCentre>(centre =>
        {
            centre.HasIndex(c => c.Code).IsUnique();
        });

        modelBuilder.Entity<BankAccount>(bank =>
        {
            // Unique, so an account head can be linked to at most one bank account.
            bank.HasIndex(b => b.AccountHeadId).IsUnique(); // 1:1
            bank.HasIndex(b => b.LegacyId);

            bank.HasOne(b => b.AccountHead)
                .WithMany()
                .HasForeignKey(b => b.AccountHeadId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Voucher>(voucher =>
        {
            voucher.HasIndex(v => new { v.VoucherType, v.Date });
            voucher.HasIndex(v => v.Date);
            voucher.HasIndex(v => new { v.Source, v.SourceRef });
            voucher.HasIndex(v => v.LegacyId);
            // At most one reversal per original.
            voucher.HasIndex(v => v.ReversalOfId).IsUnique()
                .HasFilter("[ReversalOfId] IS NOT NULL");

            voucher.HasOne(v => v.ReversalOf)
                .WithMany()
                .HasForeignKey(v => v.ReversalOfId)
                .OnDelete(DeleteBehavior.Restrict);

            if (isSqlServer)
            {
                // A voucher whose header total is zero or negative is rejected by the database
                // itself.
                voucher.ToTable(t => t.HasCheckConstraint(
                    "CK_Voucher_TotalPositive",
                    "[TotalAmount] > 0"));
            }
        });

        modelBuilder.Entity<VoucherLine>(line =>
        {
            // Line numbers must be distinct within one voucher; two lines numbered 1 on the same
            // voucher fail the insert.
            line.HasIndex(l => new { l.VoucherId, l.LineNo }).IsUnique();
            line.HasIndex(l => l.AccountHeadId);

            // Deleting a voucher would also remove its lines, but GuardVoucher refuses voucher
            // deletes before the save reaches the database.
            line.HasOne(l => l.Voucher)
                .WithMany(v => v.Lines)
                .HasForeignKey(l => l.VoucherId)
                .OnDelete(DeleteBehavior.Cascade);

            line.HasOne(l => l.AccountHead)
                .WithMany()
                .HasForeignKey(l => l.AccountHeadId)
                .OnDelete(DeleteBehavior.Restrict);

            line.HasIndex(l => l.CostCentreId);
            line.HasOne(l => l.CostCentre)
                .WithMany()
                .HasForeignKey(l => l.CostCentreId)
                .OnDelete(DeleteBehavior.Restrict);

            if (isSqlServer)
            {
                // Exactly one side must be positive and the other zero: Debit 50 with Credit 0
                // passes, while 50/50 or 0/0 fails.
                line.ToTable(t => t.HasCheckConstraint(
                    "CK_VoucherLine_OneSidePositive",
                    "[Debit] >= 0 AND [Credit] >= 0 AND (([Debit] = 0 AND [Credit] > 0) OR ([Debit] > 0 AND [Credit] = 0))"));
            }
        });

        modelBuilder.Entity<OpeningBalance>(opening =>
        {
            opening.HasIndex(o => o.AccountHeadId).IsUnique(); // 1:1

            opening.HasOne(o => o.AccountHead)
                .WithMany()
                .HasForeignKey(o => o.AccountHeadId)
                .OnDelete(DeleteBehavior.Restrict);

            if (isSqlServer)
            {
                // Unlike voucher lines, an opening balance may be zero on both sides; only a
                // positive value on both sides at once is refused.
                opening.ToTable(t => t.HasCheckConstraint(
                    "CK_OpeningBalance_OneSide",
                    "[Debit] >= 0 AND [Credit] >= 0 AND NOT ([Debit] > 0 AND [Credit] > 0)"));
            }
        });

        modelBuilder.Entity<FiscalYearInfo>(year =>
        {
            // Single-row table; the primary key is a constant set by the host.
            year.Property(y => y.Id).ValueGeneratedNever();
            // Added on every provider, not only SQL Server.
            year.ToTable(t => t.HasCheckConstraint(
                "CK_FiscalYearInfo_SingleRow", "[Id] = 1"));
        });

        modelBuilder.Entity<AuditLogEntry>(log =>
        {
            // The audit viewer's date-range filter and the per-record
            // history: timeframe searches by WhenUtc,
            // "history for this voucher" by entity + key.
            log.HasIndex(a => a.WhenUtc);
            log.HasIndex(a => new { a.EntityType, a.EntityKey });
        });

        // One sequence per document kind.
        EntryModelBuilder.ConfigureEntryTables(modelBuilder, AccountingSerials.AllKeys);
    }

    /// <summary>
    /// Validation and stamping run before the base save, so a thrown guard leaves the database
    /// untouched.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        PrepareSave();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        PrepareSave();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void PrepareSave()
    {
        // One timestamp and one user lookup are shared by every change and audit row in this save.
        var now = DateTime.UtcNow;
        var user = UserNameProvider?.Invoke();
        var log = new List<AuditLogEntry>();

        // Works on a snapshot list of the tracked entries. The audit rows queued below are added
        // after the loop, so this pass never visits them.
        foreach (var entry in ChangeTracker.Entries().ToList())
        {
            // Unchanged and detached entries carry nothing to check or log.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                continue;

            // Voucher integrity: the lines are the source
            // of truth, the header carries the total.
            if (entry.Entity is Voucher voucher)
                GuardVoucher(entry, voucher);
            else if (entry.Entity is VoucherLine && entry.State is EntityState.Modified or EntityState.Deleted)
                throw new InvalidOperationException(
                    "A posted voucher's lines cannot be changed or deleted - reverse the voucher and post a new one.");

            if (entry.Entity is not IAuditable t) continue; // non-auditable entities are not logged

            switch (entry.State)
            {
                case EntityState.Added:
                    // An earlier CreatedUtc or CreatedBy set by the caller is kept; only missing
                    // values are filled.
                    if (t.CreatedUtc == default) t.CreatedUtc = now;
                    t.CreatedBy ??= user;
                    log.Add(Entry(now, user, "Created", entry, DescribeNew(entry)));
                    break;

                case EntityState.Modified:
                    // Lists only properties whose value really differs, skipping the stamp fields.
                    // For example, a narration edit from "a" to "b" becomes "Narration: a -> b".
                    var changes = entry.Properties
                        .Where(p => p.IsModified
                                    && !NotAudited.Contains(p.Metadata.Name)
                                    && !Equals(p.OriginalValue, p.CurrentValue))
                        .Select(p => $"{p.Metadata.Name}: {Show(p.OriginalValue)} -> {Show(p.CurrentValue)}")
                        .ToList();

                    // The stamps are refreshed even when no audited value changed. A null user
                    // keeps the previous UpdatedBy instead of blanking it.
                    t.UpdatedUtc = now;
                    t.UpdatedBy = user ?? t.UpdatedBy;

                    if (changes.Count > 0)
                        log.Add(Entry(now, user, "Updated", entry, string.Join("; ", changes)));
                    break;

                case EntityState.Deleted:
                    // Deletes are logged with only the action and key, no detail text.
                    log.Add(Entry(now, user, "Deleted", entry, detail: null));
                    break;
            }
        }

        // Added to the context here so the base save writes them together with the audited
        // changes.
        if (log.Count > 0)
            AuditLog.AddRange(log);
    }

    /// <summary>
    /// A stored voucher is locked - its updates may
    /// touch only the reversal fields and deletes are refused - and a new
    /// voucher must pass the stored-voucher checks (the lines, not the
    /// header, are the source of truth).
    /// </summary>
    private static void GuardVoucher(EntityEntry entry, Voucher voucher)
    {
        switch (entry.State)
        {
            case EntityState.Deleted:
                throw new InvalidOperationException(
                    $"Voucher {voucher.SerialNumber} cannot be deleted - reverse it instead.");

            case EntityState.Modified:
            {
                // Any differing field outside ReversalMayChange blocks the save. For example,
                // changing TotalAmount from 100 to 120 throws with "TotalAmount" in the message.
                var offending = entry.Properties
                    .Where(p => p.IsModified
                                && !ReversalMayChange.Contains(p.Metadata.Name)
                                && !Equals(p.OriginalValue, p.CurrentValue))
                    .Select(p => p.Metadata.Name)
                    .ToList();

                if (offending.Count > 0)
                    throw new InvalidOperationException(
                        $"Voucher {voucher.SerialNumber} is posted and cannot be changed "
                        + $"({string.Join(", ", offending)}) - reverse it and post a new one.");
                break;
            }

            case EntityState.Added:
            {
                // StoredVoucherProblem returns a message for the first rule the new voucher
                // breaks, or null when it passes; the message becomes the exception text.
                var problem = Services.VoucherRules.StoredVoucherProblem(voucher);
                if (problem != null)
                    throw new InvalidOperationException(problem);
                break;
            }
        }
    }

    /// <summary>
    /// Builds one audit row. An empty or null AuditKey is recorded as "(new)", and detail longer
    /// than 2000 characters is cut to its first 2000, so a 2500-character change list loses its
    /// last 500.
    /// </summary>
    private static AuditLogEntry Entry(DateTime now, string? user, string action, EntityEntry entry, string? detail) =>
        new()
        {
            WhenUtc = now,
            UserName = user,
            Action = action,
            EntityType = entry.Metadata.ClrType.Name,
            EntityKey = ((IAuditable)entry.Entity).AuditKey is { Length: > 0 } key ? key : "(new)",
            Detail = detail is { Length: > 2000 } ? detail[..2000] : detail
        };

    /// <summary>
    /// Only vouchers get a creation summary, such as type, date and total with two decimals; other
    /// entities are logged with no detail.
    /// </summary>
    private static string? DescribeNew(EntityEntry entry) => entry.Entity is Voucher v
        ? $"{v.VoucherType} {v.Date:yyyy-MM-dd} total {v.TotalAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"
        : null;

    /// <summary>
    /// Formats values in a culture-independent way for the change list. For example, 12.5m shows as
    /// "12.50", a DateTime shows only its date, and null shows as "(none)".
    /// </summary>
    private static string Show(object? value) => value switch
    {
        null => "(none)",
        decimal d => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
    };
}
