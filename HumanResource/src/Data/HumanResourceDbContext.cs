/*
 * Maps the human-resources and staff-development entities onto the database with Entity Framework
 * Core. Each table is exposed as a property that returns the context's own set. Every decimal
 * column gets one shared precision, and OnModelCreating then declares serial numbering, unique and
 * lookup indexes, relationships and delete behaviour one entity at a time. The staff-development
 * rules live in a separate static method. That method ends with a sweep over the development
 * entities' foreign keys that forces Restrict on all of them except three owned parent-to-child
 * links. OnModelCreating finishes by passing both modules' serial keys to ConfigureEntryTables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Best.Core.Data;
using Best.Core.Entry;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Data;

/// <summary>
/// The context also implements IEntryDbContext from the shared core library, so code written
/// against that interface can use this context.
/// </summary>
public class HumanResourceDbContext : DbContext, IEntryDbContext
{
    /// <summary>
    /// The options are typed to this context, so each registration of HumanResourceDbContext gets
    /// its own provider and connection settings.
    /// </summary>
    public HumanResourceDbContext(DbContextOptions<HumanResourceDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so no backing field is kept, and
    /// every access returns the context's tracked set for that entity.
    /// </summary>
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Attendance> Attendances => Set<Attendance>();
    public DbSet<AttendanceSession> AttendanceSessions => Set<AttendanceSession>();
    public DbSet<SalaryPayment> SalaryPayments => Set<SalaryPayment>();
    public DbSet<LeaveRequest> LeaveRequests => Set<LeaveRequest>();
    public DbSet<WeeklyRoster> WeeklyRosters => Set<WeeklyRoster>();
    public DbSet<RosterLine> RosterLines => Set<RosterLine>();
    public DbSet<EmployeeDocument> EmployeeDocuments => Set<EmployeeDocument>();
    public DbSet<IdCard> IdCards => Set<IdCard>();
    public DbSet<PayrollRun> PayrollRuns => Set<PayrollRun>();
    public DbSet<PayrollLine> PayrollLines => Set<PayrollLine>();
    public DbSet<PayrollAdjustment> PayrollAdjustments => Set<PayrollAdjustment>();
    public DbSet<PayrollPosting> PayrollPostings => Set<PayrollPosting>();
    public DbSet<HrSettings> HrSettings => Set<HrSettings>();
    public DbSet<StatutorySettings> StatutorySettings => Set<StatutorySettings>();
    public DbSet<ProfessionalTaxSlab> ProfessionalTaxSlabs => Set<ProfessionalTaxSlab>();
    public DbSet<SavingsWithdrawal> SavingsWithdrawals => Set<SavingsWithdrawal>();
    public DbSet<TaxDeclaration> TaxDeclarations => Set<TaxDeclaration>();
    public DbSet<EmployeeAsset> EmployeeAssets => Set<EmployeeAsset>();
    public DbSet<RelievingRequest> RelievingRequests => Set<RelievingRequest>();
    public DbSet<AllowanceClaim> AllowanceClaims => Set<AllowanceClaim>();
    public DbSet<Holiday> Holidays => Set<Holiday>();
    public DbSet<PayHead> PayHeads => Set<PayHead>();
    public DbSet<EmployeePayHead> EmployeePayHeads => Set<EmployeePayHead>();

    // Staff development.
    public DbSet<DevelopmentLookup> DevelopmentLookups => Set<DevelopmentLookup>();
    /// <summary>
    /// Adding an entity to this development group also means adding its type to the development
    /// HashSet in ConfigureStaffDevelopment. Without that, the Restrict sweep at the end of that
    /// method skips the entity's foreign keys.
    /// </summary>
    public DbSet<DevelopmentRole> DevelopmentRoles => Set<DevelopmentRole>();
    public DbSet<Position> Positions => Set<Position>();
    public DbSet<Milestone> Milestones => Set<Milestone>();
    public DbSet<Trainee> Trainees => Set<Trainee>();
    public DbSet<Qualification> Qualifications => Set<Qualification>();
    public DbSet<Internship> Internships => Set<Internship>();
    public DbSet<DevelopmentPlan> DevelopmentPlans => Set<DevelopmentPlan>();
    public DbSet<PlanMilestone> PlanMilestones => Set<PlanMilestone>();
    public DbSet<PlanApprovalEntry> PlanApprovals => Set<PlanApprovalEntry>();
    public DbSet<ProgressReport> ProgressReports => Set<ProgressReport>();
    public DbSet<ReviewMeeting> ReviewMeetings => Set<ReviewMeeting>();
    public DbSet<CommitteeMeeting> CommitteeMeetings => Set<CommitteeMeeting>();
    public DbSet<CommitteeCase> CommitteeCases => Set<CommitteeCase>();
    public DbSet<CommitteeAction> CommitteeActions => Set<CommitteeAction>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<Redesignation> Redesignations => Set<Redesignation>();
    public DbSet<Delegation> Delegations => Set<Delegation>();
    public DbSet<DelegationLine> DelegationLines => Set<DelegationLine>();
    public DbSet<NumberSequence> NumberSequences => Set<NumberSequence>();
    public DbSet<FormDraft> FormDrafts => Set<FormDraft>();
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // The base call runs first so that the convention set here is layered on top of the
        // defaults.
        base.ConfigureConventions(configurationBuilder);

        // Every decimal property defaults to precision 18 and scale 2, so amounts are stored with
        // two decimal places. Explicit HasPrecision calls below, such as LeaveRequest.Days and
        // RosterLine.TotalHours, override this for their own columns.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // The module schema is applied before any entity-specific configuration, with this context
        // passed in.
        modelBuilder.ApplyModuleSchema(this);

        // One numbering sequence per table that prints its serial.
        modelBuilder.HasUniqueSerial<Department>();
        modelBuilder.HasUniqueSerial<Employee>();
        modelBuilder.HasUniqueSerial<Attendance>();
        modelBuilder.HasUniqueSerial<SalaryPayment>();
        modelBuilder.HasUniqueSerial<PayrollRun>();
        modelBuilder.HasUniqueSerial<LeaveRequest>();
        modelBuilder.Entity<LeaveRequest>(leave =>
        {
            // The index is not unique, so one employee may hold several leave requests starting on
            // the same date.
            leave.HasIndex(l => new { l.EmployeeId, l.FromDate });
            // Precision 5 with scale 1 allows values up to 9999.9 and keeps half days such as 0.5
            // exact.
            leave.Property(l => l.Days).HasPrecision(5, 1);
            // Deleting an employee deletes that employee's leave requests with it.
            leave.HasOne(l => l.Employee)
                .WithMany()
                .HasForeignKey(l => l.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.HasUniqueSerial<WeeklyRoster>();
        modelBuilder.Entity<WeeklyRoster>(roster =>
        {
            // One roster per week, keyed by its start date.
            roster.HasIndex(r => r.WeekStart).IsUnique();
            // Deleting a weekly roster removes all its lines in the same delete.
            roster.HasMany(r => r.Lines)
                .WithOne(l => l.WeeklyRoster)
                .HasForeignKey(l => l.WeeklyRosterId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<RosterLine>(line =>
        {
            // Each employee gets exactly one row on a given week's roster.
            line.HasIndex(l => new { l.WeeklyRosterId, l.EmployeeId }).IsUnique();
            // Precision 6 with scale 2 allows up to 9999.99 hours per line.
            line.Property(l => l.TotalHours).HasPrecision(6, 2);
            line.HasOne(l => l.Employee)
                .WithMany()
                .HasForeignKey(l => l.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.HasUniqueSerial<SavingsWithdrawal>();
        modelBuilder.Entity<SavingsWithdrawal>(withdrawal =>
        {
            // Status leads this index, so it serves queries that filter by status first and then
            // by employee.
            withdrawal.HasIndex(w => new { w.Status, w.EmployeeId });
            withdrawal.HasOne(w => w.Employee)
                .WithMany()
                .HasForeignKey(w => w.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.HasUniqueSerial<TaxDeclaration>();
        modelBuilder.Entity<TaxDeclaration>(declaration =>
        {
            // The index is not unique, so an employee can have more than one declaration for the
            // same financial year.
            declaration.HasIndex(d => new { d.EmployeeId, d.FinancialYear });
            declaration.HasOne(d => d.Employee)
                .WithMany()
                .HasForeignKey(d => d.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.HasUniqueSerial<EmployeeAsset>();
        modelBuilder.Entity<EmployeeAsset>(asset =>
        {
            asset.HasIndex(a => new { a.EmployeeId, a.Status });
            // With Restrict, an employee who still has asset rows cannot be deleted until those
            // rows are removed. This holds even though many other employee-owned rows cascade.
            asset.HasOne(a => a.Employee)
                .WithMany()
                .HasForeignKey(a => a.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.HasUniqueSerial<RelievingRequest>();
        modelBuilder.Entity<RelievingRequest>(request =>
        {
            request.HasIndex(r => new { r.EmployeeId, r.Status });
            // Like assets, any relieving request blocks deleting the employee it belongs to.
            request.HasOne(r => r.Employee)
                .WithMany()
                .HasForeignKey(r => r.EmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.HasUniqueSerial<AllowanceClaim>();
        modelBuilder.Entity<AllowanceClaim>(claim =>
        {
            claim.HasIndex(c => new { c.Status, c.SalaryMonth });
            // A claim goes away with its employee, but it does not go away with its pay head.
            claim.HasOne(c => c.Employee)
                .WithMany()
                .HasForeignKey(c => c.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
            // Because of this Restrict, a pay head referenced by any allowance claim cannot be
            // deleted, even though its employee assignments would cascade.
            claim.HasOne(c => c.PayHead)
                .WithMany()
                .HasForeignKey(c => c.PayHeadId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.HasUniqueSerial<Holiday>();
        // At most one holiday row can exist for any single date.
        modelBuilder.Entity<Holiday>().HasIndex(h => h.Date).IsUnique();
        modelBuilder.HasUniqueSerial<PayHead>();
        modelBuilder.Entity<PayHead>(head =>
        {
            // Pay head names are unique. A second head with the same name fails at the database.
            head.HasIndex(h => h.Name).IsUnique();
            // Deleting a pay head deletes its EmployeePayHead rows, unless an allowance claim
            // blocks the delete first.
            head.HasMany(h => h.Employees)
                .WithOne(e => e.PayHead)
                .HasForeignKey(e => e.PayHeadId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<EmployeePayHead>(row =>
        {
            // An employee can be attached to a given pay head only once.
            row.HasIndex(e => new { e.PayHeadId, e.EmployeeId }).IsUnique();
            row.HasOne(e => e.Employee)
                .WithMany()
                .HasForeignKey(e => e.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Department codes are unique across all departments.
        modelBuilder.Entity<Department>()
            .HasIndex(d => d.Code)
            .IsUnique();

        modelBuilder.Entity<Employee>(employee =>
        {
            employee.HasIndex(e => e.DepartmentId);
            // A department that still has employees cannot be deleted.
            employee.HasOne(e => e.Department)
                .WithMany(d => d.Employees)
                .HasForeignKey(e => e.DepartmentId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Attendance>(attendance =>
        {
            // The unique pair allows one attendance row per employee per date. The separate Date
            // index serves queries by date alone.
            attendance.HasIndex(a => new { a.EmployeeId, a.Date }).IsUnique();
            attendance.HasIndex(a => a.Date);
        });

        modelBuilder.Entity<EmployeeDocument>(document =>
        {
            // This index is not unique. An employee can hold several documents of the same type,
            // and it serves lookups by employee, type and superseded flag together.
            document.HasIndex(d => new { d.EmployeeId, d.DocumentType, d.IsSuperseded });
            document.HasOne(d => d.Employee)
                .WithMany(e => e.Documents)
                .HasForeignKey(d => d.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<IdCard>(card =>
        {
            // Card numbers are unique across all cards, whatever the card's status.
            card.HasIndex(c => c.CardNumber).IsUnique();

            // An employee holds many cards over time, but only one is current.
            card.HasIndex(c => c.EmployeeId)
                .HasFilter("[Status] = 1")
                .IsUnique()
                .HasDatabaseName("IX_IdCards_OneActivePerEmployee");

            card.HasOne(c => c.Employee)
                .WithMany(e => e.IdCards)
                .HasForeignKey(c => c.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
            // These two self-references are Restrict, so a card that another card covers or
            // replaces cannot be deleted directly while that reference exists.
            card.HasOne(c => c.CoversCard)
                .WithMany()
                .HasForeignKey(c => c.CoversCardId)
                .OnDelete(DeleteBehavior.Restrict);
            card.HasOne(c => c.ReplacesCard)
                .WithMany()
                .HasForeignKey(c => c.ReplacesCardId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // A payroll month runs once - a month can never be paid twice.
        modelBuilder.Entity<PayrollRun>(run =>
        {
            // Uniqueness is on the exact PeriodStart value. Two runs for the same month are
            // rejected only if both store the same start date.
            run.HasIndex(r => r.PeriodStart).IsUnique();
        });

        modelBuilder.Entity<PayrollLine>(line =>
        {
            // Each employee appears at most once in a payroll run.
            line.HasIndex(l => new { l.PayrollRunId, l.EmployeeId }).IsUnique();
            // Deleting a run deletes its lines, and each line's adjustments cascade in turn.
            line.HasOne(l => l.PayrollRun)
                .WithMany(r => r.Lines)
                .HasForeignKey(l => l.PayrollRunId)
                .OnDelete(DeleteBehavior.Cascade);
            line.HasOne(l => l.Employee)
                .WithMany()
                .HasForeignKey(l => l.EmployeeId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PayrollAdjustment>(adjustment =>
        {
            // This plain index lets adjustments be looked up by card. No relationship to IdCard is
            // declared here.
            adjustment.HasIndex(a => a.IdCardId);
            adjustment.HasOne(a => a.PayrollLine)
                .WithMany(l => l.Adjustments)
                .HasForeignKey(a => a.PayrollLineId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PayrollPosting>(posting =>
        {
            // One live posting per cost centre: a cancelled posting frees its slot.
            posting.HasIndex(p => new { p.PayrollRunId, p.CostCentreCode })
                .HasFilter("[Status] = 1")
                .IsUnique()
                .HasDatabaseName("IX_PayrollPostings_OneLivePerCentre");
            // A run that has any posting, whatever that posting's status, cannot be deleted, so
            // its lines and adjustments are protected as well.
            posting.HasOne(p => p.PayrollRun)
                .WithMany(r => r.Postings)
                .HasForeignKey(p => p.PayrollRunId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // The database never generates this key, so each insert must assign Id itself. A second
        // row with an Id already in use fails.
        modelBuilder.Entity<HrSettings>().Property(s => s.Id).ValueGeneratedNever();

        // No two slabs may start at the same gross amount. The index does not stop ranges from
        // overlapping.
        modelBuilder.Entity<ProfessionalTaxSlab>()
            .HasIndex(s => s.FromGross).IsUnique();

        // The development rules are applied before ConfigureEntryTables, so the entry tables are
        // configured against a model that already holds every development relationship.
        ConfigureStaffDevelopment(modelBuilder);

        // The collection expression spreads both modules' key lists into a single array,
        // human-resources keys first.
        modelBuilder.ConfigureEntryTables([.. HumanResourceSerials.AllKeys, .. DevelopmentSerials.AllKeys]);
    }

    /// <summary>
    /// The method is static and works only through the ModelBuilder passed in.
    /// </summary>
    private static void ConfigureStaffDevelopment(ModelBuilder modelBuilder)
    {
        // Sixteen development entities get serials. PlanMilestone, CommitteeCase and
        // DelegationLine get none; they are the three owned children listed below.
        modelBuilder.HasUniqueSerial<DevelopmentLookup>();
        modelBuilder.HasUniqueSerial<DevelopmentRole>();
        modelBuilder.HasUniqueSerial<Position>();
        modelBuilder.HasUniqueSerial<Milestone>();
        modelBuilder.HasUniqueSerial<Trainee>();
        modelBuilder.HasUniqueSerial<Qualification>();
        modelBuilder.HasUniqueSerial<Internship>();
        modelBuilder.HasUniqueSerial<DevelopmentPlan>();
        modelBuilder.HasUniqueSerial<PlanApprovalEntry>();
        modelBuilder.HasUniqueSerial<ProgressReport>();
        modelBuilder.HasUniqueSerial<ReviewMeeting>();
        modelBuilder.HasUniqueSerial<CommitteeMeeting>();
        modelBuilder.HasUniqueSerial<CommitteeAction>();
        modelBuilder.HasUniqueSerial<Promotion>();
        modelBuilder.HasUniqueSerial<Redesignation>();
        modelBuilder.HasUniqueSerial<Delegation>();

        // Lookup codes are unique within their kind.
        modelBuilder.Entity<DevelopmentLookup>().HasIndex(l => new { l.Kind, l.Code }).IsUnique();

        // One development role per employee.
        modelBuilder.Entity<DevelopmentRole>().HasIndex(r => r.EmployeeId).IsUnique();

        // A position number is unique across the whole organization chart.
        modelBuilder.Entity<Position>().HasIndex(p => p.PositionNo).IsUnique();

        // Milestone codes are unique across all milestones.
        modelBuilder.Entity<Milestone>().HasIndex(m => m.Code).IsUnique();

        // An employee is one career-ladder person, not two.
        modelBuilder.Entity<Trainee>().HasIndex(t => t.EmployeeId).IsUnique();

        // A report number is unique within its plan.
        modelBuilder.Entity<ProgressReport>().HasIndex(r => new { r.DevelopmentPlanId, r.ReportNo }).IsUnique();

        // A plan's milestones are deleted with the plan.
        modelBuilder.Entity<DevelopmentPlan>().HasMany(p => p.Milestones).WithOne()
            .HasForeignKey(m => m.DevelopmentPlanId).OnDelete(DeleteBehavior.Cascade);

        // A committee's cases travel with their meeting.
        modelBuilder.Entity<CommitteeMeeting>().HasMany(m => m.Cases).WithOne()
            .HasForeignKey(c => c.CommitteeMeetingId).OnDelete(DeleteBehavior.Cascade);

        // A rule's lines travel with their rule.
        modelBuilder.Entity<Delegation>().HasMany(d => d.Lines).WithOne()
            .HasForeignKey(l => l.DelegationId).OnDelete(DeleteBehavior.Cascade);

        // An employee who holds a development role cannot be deleted while that role exists.
        modelBuilder.Entity<DevelopmentRole>().HasOne(r => r.Employee).WithMany()
            .HasForeignKey(r => r.EmployeeId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Position>(position =>
        {
            // All four position references are Restrict, so any row a position points to cannot be
            // deleted while the position still refers to it.
            position.HasOne(p => p.JobGrade).WithMany()
                .HasForeignKey(p => p.JobGradeId).OnDelete(DeleteBehavior.Restrict);
            position.HasOne(p => p.Division).WithMany()
                .HasForeignKey(p => p.DivisionId).OnDelete(DeleteBehavior.Restrict);
            position.HasOne(p => p.Department).WithMany()
                .HasForeignKey(p => p.DepartmentId).OnDelete(DeleteBehavior.Restrict);
            position.HasOne(p => p.ReportsTo).WithMany()
                .HasForeignKey(p => p.ReportsToId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Trainee>(trainee =>
        {
            // A trainee blocks deletion of its employee, track, both positions and supervisor.
            trainee.HasOne(t => t.Employee).WithMany()
                .HasForeignKey(t => t.EmployeeId).OnDelete(DeleteBehavior.Restrict);
            trainee.HasOne(t => t.Track).WithMany()
                .HasForeignKey(t => t.TrackId).OnDelete(DeleteBehavior.Restrict);
            trainee.HasOne(t => t.CurrentPosition).WithMany()
                .HasForeignKey(t => t.CurrentPositionId).OnDelete(DeleteBehavior.Restrict);
            trainee.HasOne(t => t.TargetPosition).WithMany()
                .HasForeignKey(t => t.TargetPositionId).OnDelete(DeleteBehavior.Restrict);
            trainee.HasOne(t => t.Supervisor).WithMany()
                .HasForeignKey(t => t.SupervisorId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Qualification>().HasOne(q => q.QualificationType).WithMany()
            .HasForeignKey(q => q.QualificationTypeId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<ReviewMeeting>().HasOne(m => m.Category).WithMany()
            .HasForeignKey(m => m.CategoryId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CommitteeAction>(action =>
        {
            // None of an action's three references cascades, so removing a referenced row fails
            // while the action still points to it.
            action.HasOne(a => a.ActionBy).WithMany()
                .HasForeignKey(a => a.ActionById).OnDelete(DeleteBehavior.Restrict);
            action.HasOne(a => a.Status).WithMany()
                .HasForeignKey(a => a.StatusId).OnDelete(DeleteBehavior.Restrict);
            action.HasOne(a => a.AssignedTo).WithMany()
                .HasForeignKey(a => a.AssignedToId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Promotion>(promotion =>
        {
            promotion.HasOne(p => p.ProposedPosition).WithMany()
                .HasForeignKey(p => p.ProposedPositionId).OnDelete(DeleteBehavior.Restrict);
            promotion.HasOne(p => p.ProposedGrade).WithMany()
                .HasForeignKey(p => p.ProposedGradeId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Redesignation>().HasOne(r => r.NewCurrentPosition).WithMany()
            .HasForeignKey(r => r.NewCurrentPositionId).OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Delegation>(delegation =>
        {
            // Both ends of a delegation block deleting their employee while the delegation exists.
            delegation.HasOne(d => d.FromEmployee).WithMany()
                .HasForeignKey(d => d.FromEmployeeId).OnDelete(DeleteBehavior.Restrict);
            delegation.HasOne(d => d.ToEmployee).WithMany()
                .HasForeignKey(d => d.ToEmployeeId).OnDelete(DeleteBehavior.Restrict);
        });

        // The sweep below acts only on types listed here. A development entity left out keeps
        // Entity Framework's default delete behaviour, which cascades for required foreign keys.
        var development = new HashSet<Type>
        {
            typeof(DevelopmentLookup), typeof(DevelopmentRole), typeof(Position), typeof(Milestone),
            typeof(Trainee), typeof(Qualification), typeof(Internship), typeof(DevelopmentPlan),
            typeof(PlanMilestone), typeof(PlanApprovalEntry), typeof(ProgressReport), typeof(ReviewMeeting),
            typeof(CommitteeMeeting), typeof(CommitteeCase), typeof(CommitteeAction), typeof(Promotion),
            typeof(Redesignation), typeof(Delegation), typeof(DelegationLine)
        };

        // A child's cascade is its own - a plan's milestones, a meeting's cases,
        // a rule's lines go with that one parent. Nothing else in the module
        // cascades: deleting a master must not take a meeting, a plan or a rule
        // with it silently.
        (Type Parent, Type Child)[] ownedChildren =
        [
            (typeof(DevelopmentPlan), typeof(PlanMilestone)),
            (typeof(CommitteeMeeting), typeof(CommitteeCase)),
            (typeof(Delegation), typeof(DelegationLine))
        ];

        // GetForeignKeys returns the keys declared on each development type as dependent. This
        // includes keys created by convention and never configured above. Keys that other modules
        // declare toward development types are not touched.
        foreach (var foreignKey in modelBuilder.Model.GetEntityTypes()
                     .Where(t => development.Contains(t.ClrType))
                     .SelectMany(t => t.GetForeignKeys()))
        {
            // The tuple comparison matches on both principal and dependent. For example, the
            // PlanMilestone-to-DevelopmentPlan key yields (DevelopmentPlan, PlanMilestone),
            // matches, and keeps its Cascade, while any other key PlanMilestone declares does not
            // match and becomes Restrict.
            if (ownedChildren.Contains<(Type, Type)>((foreignKey.PrincipalEntityType.ClrType, foreignKey.DeclaringEntityType.ClrType)))
            {
                continue;
            }

            // This overwrites whatever behaviour the key had before, including convention-made
            // Cascade, so no development delete spreads except along the three owned links.
            foreignKey.DeleteBehavior = DeleteBehavior.Restrict;
        }
    }
}
