/*
 * Builds a fresh Education database for each test and seeds it with the records most tests need,
 * then hands out short-lived contexts on the same options. OpenAsync is the only way to get a
 * School. It migrates the database, then saves the current year, a class with sections A and B,
 * and two subjects, keeping the saved entities as properties. Every other helper opens and
 * disposes its own context, so the entities it returns are no longer tracked by any context.
 * Numbered records go through AddAndNumberAsync to get their serial.
 */
using Best.Core.Data;
using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>
/// A school of the test's own: an Education database on the SQL Server stand-in, migrated as the
/// server migrates it, with a current year, a class of two sections and two subjects.
/// </summary>
public sealed class School
{
    /// <summary>
    /// Runs before any member of School is first used, so the folder variable is set before the
    /// first context is built. SchemaTests reads Today only to make this run. Each test run gets a
    /// new temporary subdirectory.
    /// </summary>
    static School() =>
        Environment.SetEnvironmentVariable("BEST_SQLITE_FOLDER", Directory.CreateTempSubdirectory("edu-tests").FullName);

    private readonly DbContextOptions<EducationDbContext> options;

    private School(DbContextOptions<EducationDbContext> options) => this.options = options;

    /// <summary>
    /// A fixed date that falls inside the 2026-27 year the school is given.
    /// </summary>
    public static readonly DateTime Today = new(2026, 7, 15);

    /// <summary>
    /// Set by OpenAsync before it returns. The constructor is private, so callers never see these
    /// as null.
    /// </summary>
    public AcademicYear Year { get; private set; } = null!;
    public SchoolClass Class { get; private set; } = null!;
    public Section A { get; private set; } = null!;
    public Section B { get; private set; } = null!;
    public Subject Maths { get; private set; } = null!;
    public Subject English { get; private set; } = null!;

    /// <summary>A context as the module's factory opens one: UseSqlServer, in the module schema when one database holds them all.</summary>
    public static DbContextOptions<EducationDbContext> Options(string database, string? schema = null)
    {
        var builder = new DbContextOptionsBuilder<EducationDbContext>()
            .UseSqlServer($"Server=.;Database={database};Trusted_Connection=True;TrustServerCertificate=True;");
        // With a schema, the module's tables go into that schema, as when one database holds every
        // module. SchemaTests covers both forms.
        if (schema is not null) builder.UseModuleSchema(schema);
        return builder.Options;
    }

    public EducationDbContext Open() => new(options);

    public static async Task<School> OpenAsync()
    {
        // The GUID in the database name keeps each school apart from every other test's database.
        var school = new School(Options("Edu_" + Guid.NewGuid().ToString("N")));
        await using var db = school.Open();
        await db.Database.MigrateAsync();
        school.Year = await db.AddAndNumberAsync(new AcademicYear
        {
            Name = "2026-27", StartDate = new(2026, 4, 1), EndDate = new(2027, 3, 31), IsCurrent = true
        }, EducationSerials.AcademicYearKey, EducationSerials.AcademicYearPrefix);
        school.Class = await db.AddAndNumberAsync(new SchoolClass
        {
            Code = "VI", Name = "Class 6", Level = 6,
            Sections = [new Section { Name = "A", Capacity = 30 }, new Section { Name = "B", Capacity = 30 }]
        }, EducationSerials.ClassKey, EducationSerials.ClassPrefix);
        // Sections keep their listed order after the save, so index 0 is A and index 1 is B.
        school.A = school.Class.Sections[0];
        school.B = school.Class.Sections[1];
        school.Maths = await db.AddAndNumberAsync(new Subject { Code = "MATH", Name = "Mathematics" },
            EducationSerials.SubjectKey, EducationSerials.SubjectPrefix);
        school.English = await db.AddAndNumberAsync(new Subject { Code = "ENG", Name = "English" },
            EducationSerials.SubjectKey, EducationSerials.SubjectPrefix);
        return school;
    }

    /// <summary>
    /// By default the student goes into the school's class and section A, admitted on the first day
    /// of the year.
    /// </summary>
    public async Task<Student> StudentAsync(string name, Gender gender = Gender.Male, Section? section = null,
        int? classId = null, decimal concession = 0)
    {
        await using var db = Open();
        return await db.AddAndNumberAsync(new Student
        {
            Name = name, Gender = gender, GuardianName = "Guardian of " + name, GuardianPhone = "9876543210",
            AdmissionDate = Year.StartDate, ClassId = classId ?? Class.Id, SectionId = (section ?? A).Id,
            AcademicYearId = Year.Id, ConcessionPercent = concession
        }, EducationSerials.StudentKey, EducationSerials.StudentPrefix);
    }

    /// <summary>Saves records as an entry page does: numbered under their serial key.</summary>
    public async Task<T> AddAsync<T>(T entity, string key, string prefix) where T : SerialEntity
    {
        await using var db = Open();
        return await db.AddAndNumberAsync(entity, key, prefix);
    }

    /// <summary>Saves records that carry no serial of their own.</summary>
    public async Task SaveAsync(params object[] rows)
    {
        await using var db = Open();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    public async Task<FeeCategory> CategoryAsync(FeeKind kind, string code) =>
        await AddAsync(new FeeCategory { Code = code, Name = kind + " fee", Kind = kind },
            EducationSerials.FeeCategoryKey, EducationSerials.FeeCategoryPrefix);

    /// <summary>An invoice as the fee invoice page saves one: totals worked out by the fee rules.</summary>
    public async Task<FeeInvoice> InvoiceAsync(Student student, decimal amount, DateTime due, int categoryId)
    {
        // Dated ten days before it falls due, with one tuition line of the given amount. FeeRules
        // fills in the totals before the save, so the totals are stored.
        var invoice = new FeeInvoice
        {
            StudentId = student.Id, AcademicYearId = Year.Id, InvoiceDate = due.AddDays(-10), DueDate = due,
            Lines = [new FeeInvoiceLine { FeeCategoryId = categoryId, Description = "Tuition", Amount = amount }]
        };
        Services.FeeRules.Recalculate(invoice);
        return await AddAsync(invoice, EducationSerials.FeeInvoiceKey, EducationSerials.FeeInvoicePrefix);
    }
}
