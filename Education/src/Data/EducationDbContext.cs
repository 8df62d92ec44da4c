using Best.Core.Data;
using Best.Core.Entry;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Data;

/// <summary>
/// The education campus's database: the school year and its classes, the students and their
/// parents, attendance, examinations, fees and deposits, library, hostels, mess and transport.
/// </summary>
public class EducationDbContext : DbContext, IEntryDbContext
{
    public EducationDbContext(DbContextOptions<EducationDbContext> options)
        : base(options)
    {
    }

    // The school year and how it is set up.
    public DbSet<AcademicYear> AcademicYears => Set<AcademicYear>();
    public DbSet<EduDepartment> Departments => Set<EduDepartment>();
    public DbSet<SchoolClass> Classes => Set<SchoolClass>();
    public DbSet<Section> Sections => Set<Section>();
    public DbSet<Subject> Subjects => Set<Subject>();
    public DbSet<ClassSubject> ClassSubjects => Set<ClassSubject>();
    public DbSet<Teacher> Teachers => Set<Teacher>();
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<Notice> Notices => Set<Notice>();
    public DbSet<TimetableSlot> TimetableSlots => Set<TimetableSlot>();
    public DbSet<EduSettings> Settings => Set<EduSettings>();
    public DbSet<GradeBand> GradeBands => Set<GradeBand>();

    // Students, their parents and their days.
    public DbSet<AdmissionApplication> Applications => Set<AdmissionApplication>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<StudentYear> StudentYears => Set<StudentYear>();
    public DbSet<Parent> Parents => Set<Parent>();
    public DbSet<StudentParent> StudentParents => Set<StudentParent>();
    public DbSet<StudentAttendance> Attendances => Set<StudentAttendance>();
    public DbSet<PeriodAttendance> PeriodAttendances => Set<PeriodAttendance>();
    public DbSet<Certificate> Certificates => Set<Certificate>();

    // Examinations.
    public DbSet<Exam> Exams => Set<Exam>();
    public DbSet<ExamPaper> ExamPapers => Set<ExamPaper>();
    public DbSet<StudentMark> Marks => Set<StudentMark>();
    public DbSet<HallSeat> HallSeats => Set<HallSeat>();

    // Fees, deposits and what goes to the books.
    public DbSet<FeeCategory> FeeCategories => Set<FeeCategory>();
    public DbSet<FeeStructure> FeeStructures => Set<FeeStructure>();
    public DbSet<FeeInvoice> FeeInvoices => Set<FeeInvoice>();
    public DbSet<FeeInvoiceLine> FeeInvoiceLines => Set<FeeInvoiceLine>();
    public DbSet<FeeReceipt> FeeReceipts => Set<FeeReceipt>();
    public DbSet<CautionDeposit> CautionDeposits => Set<CautionDeposit>();
    public DbSet<NoDueCertificate> NoDueCertificates => Set<NoDueCertificate>();
    public DbSet<DepositRefund> DepositRefunds => Set<DepositRefund>();
    public DbSet<EduPosting> Postings => Set<EduPosting>();

    // Library, transport, assets and vendors.
    public DbSet<Book> Books => Set<Book>();
    public DbSet<BookIssue> BookIssues => Set<BookIssue>();
    public DbSet<TransportRoute> Routes => Set<TransportRoute>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<StudentTransport> StudentTransports => Set<StudentTransport>();
    public DbSet<Vendor> Vendors => Set<Vendor>();
    public DbSet<Asset> Assets => Set<Asset>();

    // Hostels and the mess.
    public DbSet<Hostel> Hostels => Set<Hostel>();
    public DbSet<HostelRoom> HostelRooms => Set<HostelRoom>();
    public DbSet<HostelAllotment> HostelAllotments => Set<HostelAllotment>();
    public DbSet<OutPass> OutPasses => Set<OutPass>();
    public DbSet<HostelVisitor> HostelVisitors => Set<HostelVisitor>();
    public DbSet<Kitchen> Kitchens => Set<Kitchen>();
    public DbSet<MealMenu> MealMenus => Set<MealMenu>();
    public DbSet<MealCount> MealCounts => Set<MealCount>();
    public DbSet<Newspaper> Newspapers => Set<Newspaper>();

    public DbSet<NumberSequence> NumberSequences => Set<NumberSequence>();
    public DbSet<FormDraft> FormDrafts => Set<FormDraft>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);

        // Money is kept to the paisa; the percentages that need another scale say so on the model.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // First, so every table below lands in the module's schema when one database holds them all.
        modelBuilder.ApplyModuleSchema(this);

        // Every numbered record has a serial of its own, and each key starts its counter at 1.
        foreach (var type in modelBuilder.Model.GetEntityTypes().Where(t => typeof(EduEntity).IsAssignableFrom(t.ClrType)).ToList())
            modelBuilder.Entity(type.ClrType).HasIndex(nameof(EduEntity.SerialNumber)).IsUnique();
        modelBuilder.ConfigureEntryTables(EducationSerials.AllKeys);

        // One mark a day, a period and a paper per student: the sheets are read back keyed by student.
        modelBuilder.Entity<StudentAttendance>().HasIndex(a => new { a.StudentId, a.Date }).IsUnique();
        modelBuilder.Entity<PeriodAttendance>().HasIndex(a => new { a.StudentId, a.Date, a.PeriodNumber }).IsUnique();
        modelBuilder.Entity<StudentMark>().HasIndex(m => new { m.ExamPaperId, m.StudentId }).IsUnique();

        // A hostel's warden may be one of the staff; the record keeps no navigation to them.
        modelBuilder.Entity<Hostel>().HasOne<Teacher>().WithMany().HasForeignKey(h => h.WardenTeacherId);

        // Records are not deleted from under the records that name them; only an invoice's lines,
        // a class's sections and subjects, an exam's papers and a parent's links go with their owner.
        foreach (var key in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            key.DeleteBehavior = key.IsRequired ? DeleteBehavior.Restrict : DeleteBehavior.ClientSetNull;
        modelBuilder.Entity<FeeInvoice>().HasMany(i => i.Lines).WithOne(l => l.FeeInvoice).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<SchoolClass>().HasMany(c => c.Sections).WithOne(s => s.Class).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<SchoolClass>().HasMany(c => c.Subjects).WithOne(s => s.Class).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Exam>().HasMany(e => e.Papers).WithOne(p => p.Exam).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Parent>().HasMany(p => p.Children).WithOne(l => l.Parent).OnDelete(DeleteBehavior.Cascade);
    }
}
