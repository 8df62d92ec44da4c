/*
 * Backs the certificates entry page by filling the base entry page's hooks for the Certificate
 * entity. The page loads students and exams once for its pickers. It checks kind-specific rules
 * through CertificateRules, trims and clears fields by kind before saving, and after a transfer
 * certificate is saved it applies the transfer to the student. The nextKind field is shared state:
 * it seeds new certificates and, through KindOrDefault, the serial key and prefix.
 */
using Best.Controls;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// School-made student certificates.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/certificates")]
public partial class Certificates : EduEntryPage<Certificate>
{
    private List<Student> students = [];
    private List<Exam> exams = [];
    /// <summary>
    /// Holds the kind of the last saved certificate, so the next new certificate starts with that
    /// kind.
    /// </summary>
    private CertificateKind nextKind = CertificateKind.HallTicket;

    /// <summary>
    /// Pairs each validated property name with the CSS selector of its input field.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("StudentId", "#certificateStudentInput"),
        ("Reason", "#certificateReasonInput"),
        ("Conduct", "#certificateConductInput"),
        ("Remarks", "#certificateRemarksInput")
    ];

    /// <summary>The certificate kinds for the kind picker, with their labels.</summary>
    public sealed record KindChoice(CertificateKind Value, string Text);

    /// <summary>
    /// Built once, with one choice per enum value in declaration order.
    /// </summary>
    private static readonly KindChoice[] KindChoices = Enum
        .GetValues<CertificateKind>()
        .Select(k => new KindChoice(k, CertificateRules.Label(k)))
        .ToArray();

    /// <summary>The students to choose from - on a new transfer you only pick a student who is still on the rolls.</summary>
    private IEnumerable<Student> StudentChoices =>
        Entity.Id == 0 && Entity.Kind == CertificateKind.TransferCertificate
            ? students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId)
            : students;

    /// <summary>The examinations a hall ticket or a mark sheet can be tied to.</summary>
    private IEnumerable<Exam> ExamChoices =>
        exams.Where(e => e.IsActive || e.Id == Entity.ExamId);

    /// <summary>
    /// Key and prefix both come from the kind in effect, so picking another kind on a new
    /// certificate changes which serial sequence applies.
    /// </summary>
    protected override string SequenceKey => EducationSerials.For(KindOrDefault).Key;
    protected override string SerialPrefix => EducationSerials.For(KindOrDefault).Prefix;
    protected override string EntityLabel => "certificate";
    public override string SerialInputId => "certificateSerialInput";

    /// <summary>The kind in effect - every certificate has one.</summary>
    private CertificateKind KindOrDefault =>
        Enum.IsDefined(Entity.Kind) ? Entity.Kind : nextKind;

    /// <summary>
    /// Falls back to the loaded student list when the Student navigation is not loaded; the name
    /// part is empty if neither has the student.
    /// </summary>
    protected override string DisplayName(Certificate entity) =>
        $"{CertificateRules.Label(entity.Kind)} - {entity.Student?.Name ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name}";

    protected override Certificate CreateNew() => new() { Kind = nextKind, IssueDate = Today };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Class and Section are included alongside each student; the list is ordered by admission
        // serial number for the picker.
        students = await context.Students.AsNoTracking()
            .Include(s => s.Class).Include(s => s.Section)
            .OrderBy(s => s.SerialNumber)
            .ToListAsync();

        // Newest examinations come first, and Id breaks ties between exams starting on the same
        // date.
        exams = await context.Exams.AsNoTracking()
            .OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id)
            .ToListAsync();
    }

    /// <summary>Picking a kind for a new certificate, which drops an examination the kind does not use and picks a student who is still on the rolls for a transfer.</summary>
    private void KindPicked(CertificateKind kind)
    {
        // The kind of a saved certificate is fixed, so picks on an existing record are ignored.
        if (Entity.Id != 0) return;

        Entity.Kind = kind;

        if (!CertificateRules.NeedsExam(kind)) Entity.ExamId = null;

        if (kind == CertificateKind.TransferCertificate)
        {
            // Only a selected student who is no longer studying is cleared (set to 0); an
            // unmatched id is left alone.
            var chosen = students.FirstOrDefault(s => s.Id == Entity.StudentId);
            if (chosen is not null && chosen.Status != StudentStatus.Studying) Entity.StudentId = 0;
        }
    }

    private static string HintFor(CertificateKind kind) => kind switch
    {
        CertificateKind.HallTicket => "A hall ticket is issued when the class has papers in the examination and - if Education Settings says so - the examination fee is paid.",
        CertificateKind.MarkSheet => "A mark sheet is issued once the results of the examination are published and the student's result is complete.",
        CertificateKind.TransferCertificate => "A transfer certificate needs a No Due Certificate that still stands. Saving it takes the student off the rolls on the leaving date.",
        CertificateKind.ConductCertificate => "A conduct certificate can be issued at any time, and more than once.",
        _ => "A provisional certificate is issued for passing a final examination whose results are published."
    };

    /// <summary>
    /// Cheap in-memory checks run first, so the database context is opened only for certificates
    /// that pass them.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        if (!Enum.IsDefined(Entity.Kind))
        {
            ShowError("Pick the kind of certificate.");
            return false;
        }

        // Repeated here because KindPicked does nothing on existing records, so ProblemAsync never
        // receives an exam for a kind that does not use one.
        if (!CertificateRules.NeedsExam(Entity.Kind))
            Entity.ExamId = null;

        // Only the date parts are compared: leaving on the 10th with issue on the 9th fails, while
        // equal dates pass. A missing leaving date passes and is filled in by PrepareForSave.
        if (Entity.Kind == CertificateKind.TransferCertificate && Entity.LeavingDate is { } leaving && leaving.Date > Entity.IssueDate.Date)
        {
            ShowError("The leaving date cannot be after the issue date.");
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();

        // A non-null result is a rule failure, and it is shown to the user as-is.
        if (await CertificateRules.ProblemAsync(context, Entity.Kind, Entity.StudentId, Entity.ExamId, Entity.Id) is { } problem)
        {
            ShowError(problem);
            return false;
        }

        // The class snapshot is refreshed only when it is blank or the student changed on an edit.
        // An existing certificate otherwise keeps the class it recorded.
        if (string.IsNullOrWhiteSpace(Entity.ClassName) || (Original is not null && Original.StudentId != Entity.StudentId))
        {
            var student = await context.Students.AsNoTracking()
                .Include(s => s.Class).Include(s => s.Section)
                .FirstOrDefaultAsync(s => s.Id == Entity.StudentId);

            // An empty class-and-section text or a missing student both store null.
            Entity.ClassName = student?.ClassAndSection is { Length: > 0 } cs ? cs : null;
        }

        return true;
    }

    protected override void PrepareForSave(Certificate entity)
    {
        base.PrepareForSave(entity);

        entity.IssueDate = entity.IssueDate.Date;

        // New certificates always take the signed-in user; edits keep the recorded issuer unless
        // it is blank.
        if (entity.Id == 0 || string.IsNullOrWhiteSpace(entity.IssuedBy))
            entity.IssuedBy = SignedInUser;

        if (entity.Kind == CertificateKind.TransferCertificate)
        {
            // With no leaving date, the issue date is used: issued on 5 March with no leaving date
            // gives a leaving date of 5 March.
            entity.LeavingDate = (entity.LeavingDate ?? entity.IssueDate).Date;
            entity.Reason = string.IsNullOrWhiteSpace(entity.Reason) ? null : entity.Reason.Trim();
        }
        else
        {
            entity.LeavingDate = null;
            entity.Reason = null;
        }

        // Conduct is kept only on transfer and conduct certificates.
        if (entity.Kind is not (CertificateKind.TransferCertificate or CertificateKind.ConductCertificate))
            entity.Conduct = null;

        entity.Remarks = string.IsNullOrWhiteSpace(entity.Remarks) ? null : entity.Remarks.Trim();

        // The navigations are cleared so the links are described only by StudentId and ExamId, and
        // the loaded student and exam objects are not written with the certificate.
        entity.Student = null;
        entity.Exam = null;
    }

    /// <summary>A transfer certificate takes the student off the rolls on the leaving date.</summary>
    protected override async Task AfterSavedAsync(Certificate entity, bool wasEditing)
    {
        nextKind = entity.Kind;

        if (entity.Kind != CertificateKind.TransferCertificate) return;

        await using var context = await DbFactory.CreateDbContextAsync();

        // The saved row is reloaded in a fresh tracked context before the transfer is applied. If
        // the row is not found, nothing further happens.
        if (await context.Certificates.FirstOrDefaultAsync(c => c.Id == entity.Id) is { } saved)
            await CertificateRules.ApplyTransferAsync(context, saved);
    }

    protected override IQueryable<Certificate> ApplySearch(IQueryable<Certificate> query, string text)
    {
        var pattern = LikePattern(text);

        // Matches the certificate number, the student's name or the student's admission number.
        return query.Where(c => EF.Functions.Like(c.SerialNumber, pattern)
                         || EF.Functions.Like(c.Student!.Name, pattern)
                         || EF.Functions.Like(c.Student!.SerialNumber, pattern));
    }

    protected override IQueryable<Certificate> Query(EducationDbContext context) =>
        context.Certificates
            .Include(c => c.Student)
            .Include(c => c.Exam)
            .OrderByDescending(c => c.IssueDate).ThenByDescending(c => c.Id);

    /// <summary>
    /// Copies scalar and audit fields only. The Student and Exam navigations stay null on the copy.
    /// </summary>
    protected override Certificate Clone(Certificate s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Kind = s.Kind, StudentId = s.StudentId, ExamId = s.ExamId, IssueDate = s.IssueDate,
        ClassName = s.ClassName, LeavingDate = s.LeavingDate, Reason = s.Reason,
        Conduct = s.Conduct, Remarks = s.Remarks, IssuedBy = s.IssuedBy
    };

    /// <summary>
    /// Dates are cut to their date part so time-of-day differences do not count. Serial number,
    /// class name, issuer and audit fields are left out, so two certificates differing only there
    /// give the same fingerprint.
    /// </summary>
    protected override string Fingerprint(Certificate e) => string.Join("|",
        e.Kind, e.StudentId, e.ExamId, e.IssueDate.Date, e.LeavingDate?.Date, e.Reason, e.Conduct, e.Remarks);

    /// <summary>
    /// Student columns come out empty for rows whose Student navigation is not loaded.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Number", e => e.SerialNumber),
        Col("Kind", e => CertificateRules.Label(e.Kind)),
        Col("Date", e => e.IssueDate),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name),
        Col("Class", e => e.ClassName),
        Col("Examination", e => e.Exam?.Name),
        Col("Leaving date", e => e.LeavingDate),
        Col("Reason", e => e.Reason),
        Col("Conduct", e => e.Conduct),
        Col("Remarks", e => e.Remarks),
        Col("Issued by", e => e.IssuedBy),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
