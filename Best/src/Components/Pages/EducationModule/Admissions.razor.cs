using Best.Controls;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Admission applications: the applicant, the class and year applied for, the guardian. A saved
/// application is approved or rejected, an approved one admitted - which makes the student through
/// <see cref="AcademicRules.AdmitAsync"/> - and one not yet admitted can be cancelled.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/admissions")]
public partial class Admissions : EduEntryPage<AdmissionApplication>
{
    private List<AcademicYear> academicYears = [];
    private List<SchoolClass> classes = [];
    private List<Section> sections = [];
    private int currentYearId;

    /// <summary>The section an approved application is admitted into; none leaves the student without one.</summary>
    private int? admitSection;

    private static readonly (string, string)[] ValidatedFields =
    [
        ("Name", "#applicationNameInput"),
        ("AcademicYearId", "#applicationYearInput"),
        ("ClassId", "#applicationClassInput"),
        ("GuardianName", "#applicationGuardianNameInput"),
        ("GuardianPhone", "#applicationGuardianPhoneInput"),
        ("Phone", "#applicationPhoneInput"),
        ("Email", "#applicationEmailInput")
    ];

    /// <summary>Every active year, plus the one the application is already for.</summary>
    private IEnumerable<AcademicYear> YearChoices => academicYears.Where(y => y.IsActive || y.Id == Entity.AcademicYearId);

    /// <summary>Every active class, plus the one the application is already for.</summary>
    private IEnumerable<SchoolClass> ClassChoices => classes.Where(c => c.IsActive || c.Id == Entity.ClassId);

    /// <summary>The sections of the class applied for.</summary>
    private IEnumerable<Section> SectionChoices => sections.Where(s => s.ClassId == Entity.ClassId);

    protected override string SequenceKey => EducationSerials.ApplicationKey;
    protected override string SerialPrefix => EducationSerials.ApplicationPrefix;
    protected override string EntityLabel => "application";

    protected override string DisplayName(AdmissionApplication entity) => entity.Name;

    protected override AdmissionApplication CreateNew() => new()
    {
        ApplicationDate = Today,
        AcademicYearId = currentYearId,
        GuardianRelation = GuardianRelation.Father
    };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        academicYears = await context.AcademicYears.AsNoTracking().OrderByDescending(y => y.StartDate).ToListAsync();
        classes = await context.Classes.AsNoTracking().OrderBy(c => c.Level).ThenBy(c => c.Code).ToListAsync();
        sections = await context.Sections.AsNoTracking().OrderBy(s => s.SortOrder).ThenBy(s => s.Name).ToListAsync();
        currentYearId = (await AcademicRules.CurrentYearAsync(context))?.Id ?? 0;
        // Only a new application with no year yet takes the current one.
        if (Entity.Id == 0 && Entity.AcademicYearId == 0) Entity.AcademicYearId = currentYearId;
    }

    /// <summary>Another application opened - the section picked for the last one does not carry over.</summary>
    protected override void OnEntityLoaded() => admitSection = null;

    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        Entity.GuardianName = Entity.GuardianName?.Trim() ?? string.Empty;
        Entity.GuardianPhone = Entity.GuardianPhone?.Trim() ?? string.Empty;
        Entity.Phone = Blank(Entity.Phone);
        Entity.Email = Blank(Entity.Email);
        Entity.Address = Blank(Entity.Address);
        Entity.City = Blank(Entity.City);
        Entity.PreviousSchool = Blank(Entity.PreviousSchool);
        Entity.PreviousClass = Blank(Entity.PreviousClass);
        Entity.Remarks = Blank(Entity.Remarks);
        Entity.ApplicationDate = Entity.ApplicationDate.Date;

        // The student made on admission takes these over, and a student needs both.
        if (!Enum.IsDefined(Entity.Gender))
        {
            ShowError("Pick the gender.");
            return Task.FromResult(false);
        }
        if (!Enum.IsDefined(Entity.GuardianRelation))
        {
            ShowError("Pick how the guardian is related to the applicant.");
            return Task.FromResult(false);
        }
        if (Entity.DateOfBirth is { } birth && birth.Date >= Entity.ApplicationDate)
        {
            ShowError("The date of birth must be before the application date.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    protected override void PrepareForSave(AdmissionApplication entity)
    {
        base.PrepareForSave(entity);
        entity.DateOfBirth = entity.DateOfBirth?.Date;
        // Only the keys are saved, not the loaded year and class.
        entity.AcademicYear = null;
        entity.Class = null;
    }

    /// <summary>Approves or rejects the saved application.</summary>
    private async Task DecideAsync(bool approve)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        if (await AcademicRules.DecideAsync(context, Entity.Id, approve, Entity.Remarks, SignedInUser ?? string.Empty, Today) is { } problem)
        {
            ShowError(problem);
            return;
        }
        await ReopenAsync($"Application {Entity.SerialNumber} \"{Entity.Name}\" {(approve ? "approved - admit it next" : "rejected")}.");
    }

    /// <summary>Admits the approved application: the student is made in the class applied for.</summary>
    private async Task AdmitAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        var (student, problem) = await AcademicRules.AdmitAsync(context, Entity.Id, admitSection, SignedInUser ?? string.Empty, Today);
        if (problem is not null)
        {
            ShowError(problem);
            return;
        }
        await ReopenAsync($"Application {Entity.SerialNumber} admitted: student {student!.SerialNumber} \"{student.Name}\" in {classes.FirstOrDefault(c => c.Id == student.ClassId)?.Name}.");
    }

    /// <summary>Cancels the application, withdrawn before admission.</summary>
    private async Task CancelAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        if (await AcademicRules.CancelApplicationAsync(context, Entity.Id) is { } problem)
        {
            ShowError(problem);
            return;
        }
        await ReopenAsync($"Application {Entity.SerialNumber} \"{Entity.Name}\" cancelled.");
    }

    /// <summary>After a rule changed the stored application: the list again, and the application as stored in the form.</summary>
    private async Task ReopenAsync(string done)
    {
        ShowSuccess(done);
        await ReloadAsync();
        await using var context = await DbFactory.CreateDbContextAsync();
        var id = Entity.Id;
        if (await Query(context).AsNoTracking().FirstOrDefaultAsync(a => a.Id == id) is { } stored)
            LoadForEdit(stored);
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    protected override IQueryable<AdmissionApplication> ApplySearch(IQueryable<AdmissionApplication> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(a => EF.Functions.Like(a.SerialNumber, pattern) || EF.Functions.Like(a.Name, pattern)
            || EF.Functions.Like(a.GuardianName, pattern) || EF.Functions.Like(a.GuardianPhone, pattern)
            || EF.Functions.Like(a.AdmissionNumber, pattern));
    }

    /// <summary>Newest application first; the id keeps the order steady within a day.</summary>
    protected override IQueryable<AdmissionApplication> Query(EducationDbContext context) =>
        context.Applications.Include(a => a.Class).Include(a => a.AcademicYear)
            .OrderByDescending(a => a.ApplicationDate).ThenByDescending(a => a.Id);

    protected override AdmissionApplication Clone(AdmissionApplication s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        ApplicationDate = s.ApplicationDate, Name = s.Name, AcademicYearId = s.AcademicYearId, ClassId = s.ClassId,
        DateOfBirth = s.DateOfBirth, Gender = s.Gender, Phone = s.Phone, Email = s.Email, Address = s.Address, City = s.City,
        GuardianName = s.GuardianName, GuardianPhone = s.GuardianPhone, GuardianRelation = s.GuardianRelation,
        PreviousSchool = s.PreviousSchool, PreviousClass = s.PreviousClass, Status = s.Status,
        DecisionDate = s.DecisionDate, DecisionBy = s.DecisionBy, Remarks = s.Remarks,
        StudentId = s.StudentId, AdmissionNumber = s.AdmissionNumber
    };

    /// <summary>The fields the form edits; dates by the day.</summary>
    protected override string Fingerprint(AdmissionApplication e) => string.Join("|",
        e.ApplicationDate.Date, e.Name, e.AcademicYearId, e.ClassId, e.DateOfBirth?.Date, e.Gender, e.Phone, e.Email,
        e.Address, e.City, e.GuardianName, e.GuardianPhone, e.GuardianRelation, e.PreviousSchool, e.PreviousClass,
        e.Status, e.Remarks);

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Application No", e => e.SerialNumber),
        Col("Applied on", e => e.ApplicationDate),
        Col("Applicant", e => e.Name),
        Col("Date of birth", e => e.DateOfBirth),
        Col("Gender", e => Enum.IsDefined(e.Gender) ? EnumOption<Gender>.Label(e.Gender) : null),
        Col("Year", e => e.AcademicYear?.Name),
        Col("Class", e => e.Class?.Name),
        Col("Guardian", e => e.GuardianName),
        Col("Guardian phone", e => e.GuardianPhone),
        Col("Phone", e => e.Phone),
        Col("Email", e => e.Email),
        Col("City", e => e.City),
        Col("Previous school", e => e.PreviousSchool),
        Col("Status", e => EnumOption<ApplicationStatus>.Label(e.Status)),
        Col("Decided on", e => e.DecisionDate),
        Col("Decided by", e => e.DecisionBy),
        Col("Remarks", e => e.Remarks),
        Col("Admission No", e => e.AdmissionNumber),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
