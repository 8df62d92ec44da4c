/*
 * Decides whether a certificate of a given kind may be issued to a student, and updates the
 * student's records when a transfer certificate is issued. ProblemAsync checks in a fixed order
 * and returns the first failure as a message: the student exists, the examination exists when the
 * kind needs one, no earlier certificate duplicates this one, then the kind's own rule drawn from
 * ExamRules and FeeRules. Label supplies the wording for those messages. ApplyTransferAsync saves
 * its own changes to the database.
 */
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

public static class CertificateRules
{
    /// <summary>
    /// Any kind not named here falls to the provisional label, including ProvisionalCertificate
    /// itself.
    /// </summary>
    public static string Label(CertificateKind kind) => kind switch
    {
        CertificateKind.HallTicket => "Hall Ticket",
        CertificateKind.MarkSheet => "Mark Sheet",
        CertificateKind.TransferCertificate => "Transfer Certificate",
        CertificateKind.ConductCertificate => "Conduct Certificate",
        _ => "Provisional Certificate",
    };

    /// A conduct certificate is about the student, not about an examination.
    public static bool NeedsExam(CertificateKind kind) =>
        kind is CertificateKind.HallTicket or CertificateKind.MarkSheet or CertificateKind.ProvisionalCertificate;

    /// Says why the certificate must not be issued, or null when nothing is wrong.  Which rule a kind
    /// is held to follows the same facts the reports show - <see cref="ExamRules.ResultOfAsync"/>,
    /// the papers' classes, the standing No Due Certificate.
    public static async Task<string?> ProblemAsync(EducationDbContext context, CertificateKind kind, int studentId, int? examId,
                                                   int exceptId = 0, CancellationToken cancellationToken = default)
    {
        var student = await context.Students.AsNoTracking().FirstOrDefaultAsync(s => s.Id == studentId, cancellationToken);
        if (student is null)
            return "Pick the student.";

        Exam? exam = null;
        if (NeedsExam(kind))
        {
            // A null examId is treated like an id that matches no examination.
            exam = examId is null
                ? null
                : await context.Exams.AsNoTracking().FirstOrDefaultAsync(e => e.Id == examId, cancellationToken);
            if (exam is null)
                return $"Pick the examination the {Label(kind).ToLowerInvariant()} is for.";
        }

        // Conduct certificates may be issued any number of times. For exam kinds the match
        // includes the examination; for a transfer certificate it compares against a null exam, so
        // only one per student is allowed. exceptId keeps the certificate being edited from
        // counting against itself.
        if (kind != CertificateKind.ConductCertificate
            && await context.Certificates.AnyAsync(c => c.Kind == kind && c.StudentId == studentId
                                                      && c.ExamId == (NeedsExam(kind) ? examId : null)
                                                      && c.Id != exceptId, cancellationToken))
        {
            return $"A {Label(kind).ToLowerInvariant()} was already issued to {student.Name}"
                 + (exam is null ? string.Empty : $" for {exam.Name}") + " - print that one again from the list.";
        }

        switch (kind)
        {
            case CertificateKind.HallTicket:
                // The student's current class must sit at least one paper of the examination.
                if (!await context.ExamPapers.AnyAsync(p => p.ExamId == examId && p.ClassId == student.ClassId, cancellationToken))
                    return $"{exam!.Name} has no papers for {student.Name}'s class.";
                // The fee is checked only when the settings ask for it; exam is non-null here
                // because NeedsExam held above.
                if ((await FeeRules.SettingsAsync(context, cancellationToken)).HallTicketNeedsExamFee
                    && !await FeeRules.ExamFeePaidAsync(context, exam!.Id, studentId, cancellationToken))
                {
                    return $"The examination fee of {exam.Name} is not paid for {student.Name}"
                         + " - a hall ticket is issued once it is.";
                }
                return null;

            case CertificateKind.MarkSheet:
            case CertificateKind.ProvisionalCertificate:
                // Both kinds need published results and a complete result. Only the provisional
                // certificate also needs a final examination and a pass, so a failed student can
                // still get a mark sheet.
                if (!exam!.IsPublished)
                    return $"The results of {exam.Name} are not published yet.";
                var mark = await ExamRules.ResultOfAsync(context, exam.Id, studentId, cancellationToken);
                if (mark is null || !mark.Complete)
                    return $"{student.Name} has no complete result in {exam.Name}.";
                if (kind == CertificateKind.ProvisionalCertificate)
                {
                    if (!exam.IsFinal)
                        return $"{exam.Name} is not marked as a final examination - a provisional certificate is for passing one.";
                    if (!mark.Passed)
                        return $"{student.Name} has not passed {exam.Name}.";
                }
                return null;

            case CertificateKind.TransferCertificate:
                // A null from StandingNoDueAsync means no No Due Certificate currently stands.
                return await FeeRules.StandingNoDueAsync(context, studentId, cancellationToken) is null
                     ? $"A transfer certificate needs a No Due Certificate - {student.Name} has none that still stands." : null;

            default:
                return null;
        }
    }

    /// A transfer certificate written for a student leaves the books to match: the student stops being
    /// studying and the year in hand closes as Left.
    public static async Task ApplyTransferAsync(EducationDbContext context, Certificate certificate, CancellationToken cancellationToken = default)
    {
        if (certificate.Kind != CertificateKind.TransferCertificate)
            return;

        var student = await context.Students.FirstOrDefaultAsync(s => s.Id == certificate.StudentId, cancellationToken);
        if (student is null)
            return;

        // Only a studying student becomes Transferred and inactive, and any other status is kept.
        // The left date is written in either case, from the leaving date or else the issue date,
        // without its time.
        if (student.Status == StudentStatus.Studying)
        {
            student.Status = StudentStatus.Transferred;
            student.IsActive = false;
        }
        student.LeftDate = (certificate.LeavingDate ?? certificate.IssueDate).Date;

        // Only the row for the student's current academic year is closed, and only while it is in
        // progress.
        var year = await context.StudentYears.FirstOrDefaultAsync(y => y.StudentId == student.Id
                                                                      && y.AcademicYearId == student.AcademicYearId, cancellationToken);
        if (year is not null && year.Result == YearResult.InProgress)
            year.Result = YearResult.Left;

        // Student and year were loaded with tracking, so this writes their changes along with
        // anything else pending on the context.
        await context.SaveChangesAsync(cancellationToken);
    }
}
